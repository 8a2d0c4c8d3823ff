// Stand-in for the maker's AccessLogic library (AccessEntities: employees, visitors, zones, schedules, moviments,
// time zones, cards, fingerprints, faces, POS) over SQLite: each member runs its SQL on the tables of AccessTrack.sql.
using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;
using log4net;
using AccessLogic.AccessDevices;
using DeviceConnections;

namespace AccessLogic.AccessEntities
{
    public class Employees
    {
        #region Members

        public string IdEmployees { get; private set; } = "";

        public bool HasAccess { get; private set; }

        public EmployeeMoviments EmpMoviments { get; set; } = new EmployeeMoviments();

        #endregion

        #region Employee
        // The bool arguments are the maker's: its callers all pass false and don't tell their meaning, so they are not used.

        // Loads the enabled employee of that number; false when there is none
        public bool LoadEmployeeData(int number)
        {
            DataTable dt = AccessDB.Query("SELECT idEmployees, hasAccess FROM Employees WHERE number = @p0 AND enable = 1 LIMIT 1", number);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            IdEmployees = dt.Rows[0]["idEmployees"].ToString();
            HasAccess = AccessDB.IsSet(dt.Rows[0]["hasAccess"]);
            return true;
        }

        public DataTable GetEmployeeFromNumber(int number, bool option)
        {
            return AccessDB.Query("SELECT idEmployees, number, name, password FROM Employees WHERE number = @p0", number);
        }

        public DataTable GetEmployee(string idEmployee, bool option)
        {
            return AccessDB.Query("SELECT idEmployees, number, name, password, enable, hasAccess FROM Employees WHERE idEmployees = @p0", idEmployee);
        }

        // The employee's id, or "-1" when none has that number
        public string GetIdEmployee(int number)
        {
            object id = AccessDB.Value("SELECT idEmployees FROM Employees WHERE number = @p0", number);
            return id == null ? "-1" : id.ToString();
        }

        // The enabled employees [id]. The caller passes a fixed oid of the maker's database whose meaning it
        // doesn't tell, so the stand-in does not filter on it
        public DataTable GetAllEmployees(string oid)
        {
            return AccessDB.Query("SELECT idEmployees AS id, number, name FROM Employees WHERE enable = 1 ORDER BY number");
        }

        // The enabled employees with their ways to identify (0/1) and privilege. The caller passes "": not used as a filter
        public DataTable GetEmployeesDetailAccess(string filter)
        {
            return AccessDB.Query(@"SELECT idEmployees, number, usePassword AS password, useCard AS card, useFingerPrint AS fingerPrint, privilege
                FROM Employees WHERE enable = 1 ORDER BY number");
        }

        public DataTable DB_GetEmployeeTimeZone(string idEmployee)
        {
            return AccessDB.Query("SELECT idTimeZones AS idTimezones FROM Employees WHERE idEmployees = @p0", idEmployee);
        }

        public DataTable GetEmployeeByRfidCardNumber(string card, bool option)
        {
            return AccessDB.Query(@"SELECT e.idEmployees, e.number, e.name FROM Cards c
                JOIN Employees e ON e.idEmployees = c.idEmployees WHERE c.number = @p0", card);
        }

        #endregion

        #region Queues

        public DataTable GetEmployeesToDelete()
        {
            return AccessDB.Query("SELECT number FROM EmployeesToDelete");
        }

        public bool DeleteEmployeesToDelete(string number)
        {
            return AccessDB.Execute("DELETE FROM EmployeesToDelete WHERE number = @p0", number) > 0;
        }

        public DataTable GetEmployeesToReactivate()
        {
            return AccessDB.Query("SELECT number FROM EmployeesToReactivate");
        }

        public bool DeleteEmployeesToReactivate(string number)
        {
            return AccessDB.Execute("DELETE FROM EmployeesToReactivate WHERE number = @p0", number) > 0;
        }

        // The users to process not processed yet
        public DataTable GetUsersToProcess()
        {
            return AccessDB.Query("SELECT idUsersToProcess, card, code, activeOrDisable FROM UsersToProcess WHERE processed = 0 ORDER BY rowid");
        }

        // Marks the user to process as processed, keeping the message
        public bool DeleteUsersToProcess(string idUsersToProcess, string message)
        {
            return AccessDB.Execute("UPDATE UsersToProcess SET processed = 1, message = @p1 WHERE idUsersToProcess = @p0", idUsersToProcess, message) > 0;
        }

        #endregion
    }

    public class Visitors
    {
        #region Members

        public string IdVisitors { get; private set; } = "";

        public bool AllowAcess { get; private set; }

        public VisitorMoviments VisitorMovs { get; set; } = new VisitorMoviments();

        #endregion

        #region Methods
        // The bool arguments are the maker's: its callers all pass false and don't tell their meaning, so they are not used.

        // Loads the visitor of that number; false when there is none
        public bool LoadVisitorData(int number)
        {
            DataTable dt = AccessDB.Query("SELECT idVisitors, allowAccess FROM Visitors WHERE number = @p0 LIMIT 1", number);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            IdVisitors = dt.Rows[0]["idVisitors"].ToString();
            AllowAcess = AccessDB.IsSet(dt.Rows[0]["allowAccess"]);
            return true;
        }

        public bool IsVisitor(int number)
        {
            return GetIdVisitor(number) != "-1";
        }

        // The visitor's id, or "-1" when none has that number
        public string GetIdVisitor(int number)
        {
            object id = AccessDB.Value("SELECT idVisitors FROM Visitors WHERE number = @p0", number);
            return id == null ? "-1" : id.ToString();
        }

        public DataTable GetVisitorFromNumber(int number, bool option)
        {
            return AccessDB.Query("SELECT idVisitors, number, name, password, allowAccess, idVisitorCardRequisition FROM Visitors WHERE number = @p0", number);
        }

        // The visitor whose card requisition has that card
        public DataTable GetVisitorByRfidCardNumber(string card, bool option)
        {
            return AccessDB.Query(@"SELECT v.idVisitors, v.number, v.name FROM VisitorCardRequisitions r
                JOIN Visitors v ON v.idVisitorCardRequisition = r.idVisitorCardRequisition WHERE r.cardNumber = @p0", card);
        }

        public int DeleteVisitorsPrintTickets()
        {
            return AccessDB.Execute("DELETE FROM VisitorPrintTickets");
        }

        #endregion
    }

    public class Zones
    {
        #region Access zones

        public DataTable getAccessZonesByCode(string code)
        {
            return AccessDB.Query("SELECT * FROM AccessZones WHERE code = @p0", code);
        }

        public DataTable getAccessZonesById(string idAccessZones)
        {
            return AccessDB.Query("SELECT * FROM AccessZones WHERE idAccessZones = @p0", idAccessZones);
        }

        public DataTable getAccessZonesByDevice(string idDevice)
        {
            return AccessDB.Query(@"SELECT z.* FROM AccessZones z
                JOIN AccessZonesDevices d ON d.idAccessZones = z.idAccessZones WHERE d.idDevices = @p0", idDevice);
        }

        public DataTable GetAllAccessZonesEnabled()
        {
            return AccessDB.Query("SELECT * FROM AccessZones WHERE enable = 1");
        }

        public DataTable GetAllAccessZonesDevices(string idAccessZones)
        {
            return AccessDB.Query("SELECT idDevices FROM AccessZonesDevices WHERE idAccessZones = @p0", idAccessZones);
        }

        #endregion

        #region inBio authorizations kept while a zone is full

        public bool AddDevicesInbioAuthorizations(string idDevice, string strData)
        {
            return AccessDB.Execute("INSERT INTO DevicesInbioAuthorizations (idDevicesInbioAuthorizations, idDevices, strData) VALUES (@p0, @p1, @p2)",
                Guid.NewGuid().ToString(), idDevice, strData) > 0;
        }

        public DataTable GetDevicesInbioAuthorizations(string idDevice)
        {
            return AccessDB.Query("SELECT idDevicesInbioAuthorizations, strData FROM DevicesInbioAuthorizations WHERE idDevices = @p0 ORDER BY rowid", idDevice);
        }

        public bool DeleteDevicesInbioAuthorizations(string idDevicesInbioAuthorizations)
        {
            return AccessDB.Execute("DELETE FROM DevicesInbioAuthorizations WHERE idDevicesInbioAuthorizations = @p0", idDevicesInbioAuthorizations) > 0;
        }

        #endregion
    }

    // Access schedules: an employee, visitor or group on a device with a time zone from startDate to endDate
    public class Schedules
    {
        #region Methods

        // The employee's schedules that overlap the period
        public DataTable GetAllEmployeeAccessSchedulesFromEmployeePeriode(string idEmployee, DateTime from, DateTime to)
        {
            return AccessDB.Query("SELECT * FROM AccessSchedules WHERE idEmployees = @p0 AND startDate <= @p2 AND endDate >= @p1 ORDER BY startDate", idEmployee, from, to);
        }

        public DataTable GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(string idEmployee, DateTime date, string idDevice)
        {
            return TimeZonesAt("idEmployees", idEmployee, idDevice, date);
        }

        public DataTable GetTimeZonesVisitorsSchedulesDate(string idVisitor, string idDevice, DateTime date)
        {
            return TimeZonesAt("idVisitors", idVisitor, idDevice, date);
        }

        public DataTable GetTimeZonesGroupsSchedulesDate(string idGroup, string idDevice, DateTime date)
        {
            return TimeZonesAt("idGroups", idGroup, idDevice, date);
        }

        // [idTimeZones] of the schedules of the owner (column: idEmployees, idVisitors or idGroups) on the device at the date
        private static DataTable TimeZonesAt(string ownerColumn, string id, string idDevice, DateTime date)
        {
            return AccessDB.Query("SELECT idTimeZones FROM AccessSchedules WHERE " + ownerColumn + @" = @p0
                AND idDevices = @p1 AND startDate <= @p2 AND endDate >= @p2 ORDER BY startDate", id, idDevice, date);
        }

        #endregion
    }

    public class Moviments
    {
        #region Enums

        public enum MovInfoString { AccessDoorGranted, VisitorNotIdentify, ScheduleGranted, VisitorLinkDesactive, OutScheduleReason, DoorAccessReason, EmployeeNotFound, EmployeeLinkDesactive }

        #endregion

        #region Members

        // A parenthesis, the strings in it kept whole
        private const string Parenthesis = @"\(((?:[^()']|'(?:[^']|'')*')*)\)";

        private static readonly Regex _setDateFormat = new Regex(@"SET\s+DATEFORMAT\s+\w+", RegexOptions.IgnoreCase);

        private static readonly Regex _ifNotExistsInsert = new Regex(@"if\s+not\s+exists\s*" + Parenthesis +
            @"\s*INSERT\s+INTO\s+(\S+)\s*\(([^)]*)\)\s*VALUES\s*" + Parenthesis, RegexOptions.IgnoreCase);

        #endregion

        #region Methods

        // The employee's moviments at that date and time
        public DataTable GetMovimentByEmployeeAndDate(string idEmployee, DateTime date)
        {
            return AccessDB.Query("SELECT * FROM EmployeeMoviments WHERE idEmployees = @p0 AND date = @p1", idEmployee, date);
        }

        // The moviments imported from the device's log, ordered by dwDate (both callers want all of them)
        public DataTable GetMovimentsFromDevice(string idDevice, bool all)
        {
            return AccessDB.Query("SELECT * FROM MovimentsFromDevice WHERE idDevices = @p0 ORDER BY dwDate", idDevice);
        }

        // Runs the SQL Server text of the device log download in one transaction, turned into SQLite's form
        // (no SET DATEFORMAT; "if not exists (q) INSERT INTO t (c) VALUES (v)" as "INSERT INTO t (c) SELECT v WHERE NOT EXISTS (q)").
        // Answers the rows inserted, 0 for nothing to run, -1 on an error
        public int ExecuteQueries(string sql)
        {
            string sqlite = _setDateFormat.Replace(sql ?? "", "");
            sqlite = _ifNotExistsInsert.Replace(sqlite, "INSERT INTO $2 ($3) SELECT $4 WHERE NOT EXISTS ($1)");
            if (sqlite.Trim() == "")
            {
                return 0;
            }
            try
            {
                return AccessDB.Execute(sqlite);
            }
            catch (Exception ex)
            {
                LogManager.GetLogger("AccessTrack").Error("ExecuteQueries: " + ex.Message, ex);
                return -1;
            }
        }

        public static string GetMovInfoString(MovInfoString info)
        {
            switch (info)
            {
                case MovInfoString.AccessDoorGranted: return "Acesso concedido pela porta";
                case MovInfoString.VisitorNotIdentify: return "Visitante não identificado";
                case MovInfoString.ScheduleGranted: return "Acesso concedido pelo horário";
                case MovInfoString.VisitorLinkDesactive: return "Acesso do visitante desativado";
                case MovInfoString.OutScheduleReason: return "Acesso negado: fora do horário";
                case MovInfoString.DoorAccessReason: return "Acesso negado pela porta";
                case MovInfoString.EmployeeNotFound: return "Funcionário não encontrado";
                case MovInfoString.EmployeeLinkDesactive: return "Acesso do funcionário desativado";
                default: return info.ToString();
            }
        }

        #endregion
    }

    public class EmployeeMoviments
    {
        #region Members

        private string _idEmployee;
        private DateTime _date;
        private string _movType;
        private string _idDevice;
        private string _movInfo;
        private string _idDoor;
        private string _doorMovimentType;
        private int _doorID;
        private int _eventType;
        private string _workCode;

        #endregion

        #region Constructors

        public EmployeeMoviments()
        {
        }

        // Keeps the moviment for AddMoveDB. day, month and year repeat the date; note and the three flags are the
        // maker's and their callers don't tell their meaning: not kept
        public EmployeeMoviments(string idEmployee, int day, int month, int year, DateTime date, string movType, string idDevice,
            string note, bool flag1, string movInfo, Doors door, string doorMovimentType, int doorID, bool flag2, bool flag3,
            int eventType, string workCode)
        {
            _idEmployee = idEmployee;
            _date = date;
            _movType = movType;
            _idDevice = idDevice;
            _movInfo = movInfo;
            _idDoor = door == null ? "" : door.IdDoor;
            _doorMovimentType = doorMovimentType;
            _doorID = doorID;
            _eventType = eventType;
            _workCode = workCode;
        }

        #endregion

        #region Methods

        public bool AddMoveDB()
        {
            return AccessDB.Execute(@"INSERT INTO EmployeeMoviments (idEmployees, date, movType, idDevices, movInfo, idDoors, doorMovimentType, doorID, eventType, workCode)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                _idEmployee, _date, _movType, _idDevice, _movInfo, _idDoor, _doorMovimentType, _doorID, _eventType, _workCode) > 0;
        }

        // Logs the punch (day, month and year repeat the date)
        public bool AddMovimentsLogs(string idEmployee, DateTime date, int day, int month, int year, int verifyMethod, string idDevice, string idDoor, string doorMovimentType)
        {
            return AccessDB.Execute(@"INSERT INTO EmployeeMovimentsLogs (idEmployees, date, verifyMethod, idDevices, idDoors, doorMovimentType)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", idEmployee, date, verifyMethod, idDevice, idDoor, doorMovimentType) > 0;
        }

        // [number] of the employees whose last granted moviment was at one of the devices and not an exit.
        // idDevices is SQL text as the caller builds it: 'a', 'b'
        public DataTable GetEmployeesLastMoviment(string idDevices)
        {
            return LastMovimentNumbers("Employees", "idEmployees", "EmployeeMoviments", idDevices);
        }

        // [number] of the people (employees or visitors) whose last granted moviment was at one of the devices and not an exit
        internal static DataTable LastMovimentNumbers(string people, string idColumn, string moviments, string idDevices)
        {
            return AccessDB.Query(string.Format(@"SELECT p.number FROM {0} p
                JOIN {2} m ON m.rowid = (SELECT l.rowid FROM {2} l
                    WHERE l.{1} = p.{1} AND l.movType = @p0 ORDER BY l.date DESC, l.rowid DESC LIMIT 1)
                WHERE m.idDevices IN ({3}) AND IFNULL(m.doorMovimentType, '') <> @p1", people, idColumn, moviments, idDevices),
                Parameters.oidMovimentsTypeAccessGranted, Parameters.oidMovimentsDirectionExit);
        }

        #endregion
    }

    public class VisitorMoviments
    {
        #region Members

        private string _idVisitor;
        private DateTime _date;
        private string _movType;
        private string _idDevice;
        private string _movInfo;
        private string _idDoor;
        private string _doorMovimentType;
        private string _cardNumber;
        private int _doorID;

        #endregion

        #region Constructors

        public VisitorMoviments()
        {
        }

        // Keeps the moviment for AddMoveDB. day, month and year repeat the date; note and flag are the maker's
        // and their callers don't tell their meaning: not kept
        public VisitorMoviments(string idVisitor, int day, int month, int year, DateTime date, string movType, string idDevice,
            string note, bool flag, string movInfo, Doors door, string doorMovimentType, string cardNumber, int doorID)
        {
            _idVisitor = idVisitor;
            _date = date;
            _movType = movType;
            _idDevice = idDevice;
            _movInfo = movInfo;
            _idDoor = door == null ? "" : door.IdDoor;
            _doorMovimentType = doorMovimentType;
            _cardNumber = cardNumber;
            _doorID = doorID;
        }

        #endregion

        #region Methods

        // Inserts the moviment (the caller's flag, false, is not told: not used)
        public bool AddMoveDB(bool flag)
        {
            return AccessDB.Execute(@"INSERT INTO VisitorMoviments (idVisitors, date, movType, idDevices, movInfo, idDoors, doorMovimentType, cardNumber, doorID)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                _idVisitor, _date, _movType, _idDevice, _movInfo, _idDoor, _doorMovimentType, _cardNumber, _doorID) > 0;
        }

        // Logs the punch (day, month and year repeat the date)
        public bool AddMovimentsVisitorLogs(string idVisitor, DateTime date, int day, int month, int year, int verifyMethod, string idDevice, string idDoor,
            string doorMovimentType, string cardNumber)
        {
            return AccessDB.Execute(@"INSERT INTO VisitorMovimentsLogs (idVisitors, date, verifyMethod, idDevices, idDoors, doorMovimentType, cardNumber)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", idVisitor, date, verifyMethod, idDevice, idDoor, doorMovimentType, cardNumber) > 0;
        }

        // [number] of the visitors whose last granted moviment was at one of the devices and not an exit.
        // idDevices is SQL text as the caller builds it: 'a', 'b'
        public DataTable GetVisitorsLastMoviment(string idDevices)
        {
            return EmployeeMoviments.LastMovimentNumbers("Visitors", "idVisitors", "VisitorMoviments", idDevices);
        }

        #endregion
    }

    // A time zone: its number on the devices and an interval a day of the week
    public class AccessTimeZone
    {
        #region Members

        private Hashtable _intervals = new Hashtable();

        public string IdTimeZones { get; private set; } = "";

        public int NumberTimeZones { get; private set; }

        #endregion

        #region Methods

        // Loads the time zone and its intervals; when there is no such time zone the object stays as it was
        public bool LoadAccessTimeZone(string idTimeZones)
        {
            DataTable dt = AccessDB.Query("SELECT idTimeZones, number FROM TimeZones WHERE idTimeZones = @p0", idTimeZones);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            IdTimeZones = dt.Rows[0]["idTimeZones"].ToString();
            NumberTimeZones = Convert.ToInt32(dt.Rows[0]["number"]);
            _intervals = new Hashtable();
            foreach (DataRow row in AccessDB.Query("SELECT dayOfWeek, startTime, endTime FROM TimeZoneIntervals WHERE idTimeZones = @p0", idTimeZones).Rows)
            {
                _intervals[Convert.ToInt32(row["dayOfWeek"])] = row["startTime"] + "-" + row["endTime"];
            }
            return true;
        }

        // The intervals: day of week (0-6, Sunday 0) -> "HH:mm-HH:mm"
        public Hashtable ConvertSchedulesCollection()
        {
            return (Hashtable)_intervals.Clone();
        }

        #endregion
    }

    public class CardRequisition
    {
        public DataTable GetVisitorCardRequisition(string idVisitorCardRequisition)
        {
            return AccessDB.Query("SELECT idVisitorCardRequisition, cardNumber FROM VisitorCardRequisitions WHERE idVisitorCardRequisition = @p0", idVisitorCardRequisition);
        }
    }

    public class Cards
    {
        // The employee's cards, the active ones first
        public DataTable GetEmployeeRFID_Card(string idEmployee)
        {
            return AccessDB.Query("SELECT idCards, number, customID, active FROM Cards WHERE idEmployees = @p0 ORDER BY active DESC, rowid", idEmployee);
        }
    }

    public class Groups
    {
        public DataTable GetAllGroupsFromOneVisitor(string idVisitor)
        {
            return AccessDB.Query("SELECT idGroups FROM VisitorGroups WHERE idVisitors = @p0", idVisitor);
        }
    }

    // Fingerprint templates (Base64 in the table)
    public class FingerPrints
    {
        #region Members

        public int Index { get; private set; }

        public string TemplateStr { get; private set; } = "";

        public int Password { get; private set; }

        public byte[] TemplateBytes { get; private set; } = new byte[0];

        #endregion

        #region Methods

        public DataTable GetEmployeeFingerPrint(string idEmployee)
        {
            return AccessDB.Query("SELECT idEmployees, idVisitors, fingerIndex, template, password FROM FingerPrints WHERE idEmployees = @p0 ORDER BY fingerIndex", idEmployee);
        }

        public DataTable GetVisitorFingerPrint(string idVisitor)
        {
            return AccessDB.Query("SELECT idEmployees, idVisitors, fingerIndex, template, password FROM FingerPrints WHERE idVisitors = @p0 ORDER BY fingerIndex", idVisitor);
        }

        // The fingers of the employee or visitor id in the table. The stand-in keeps one template format,
        // so the device type does not filter
        public ArrayList GetFilteredFingerPrintsList(DataTable dtFingers, DeviceConnection.DevicesType deviceType, string id)
        {
            ArrayList fingers = new ArrayList();
            foreach (DataRow row in dtFingers.Rows)
            {
                if (row["idEmployees"].ToString() == id || row["idVisitors"].ToString() == id)
                {
                    string template = row["template"].ToString();
                    fingers.Add(new FingerPrints
                    {
                        Index = Convert.ToInt32(row["fingerIndex"]),
                        TemplateStr = template,
                        Password = Convert.ToInt32(row["password"]),
                        TemplateBytes = Convert.FromBase64String(template)
                    });
                }
            }
            return fingers;
        }

        #endregion
    }

    public class Faces
    {
        public string TemplateStr { get; private set; } = "";

        // The faces of the enroll number in the table (columns dwEnrollNumber and template); the face type does not change the template here
        public ArrayList BuildFaceList(string enrollNumber, DataTable dtFaces, Devices.DeviceType faceType)
        {
            ArrayList faces = new ArrayList();
            foreach (DataRow row in dtFaces.Rows)
            {
                if (row["dwEnrollNumber"].ToString() == enrollNumber)
                {
                    faces.Add(new Faces { TemplateStr = row["template"].ToString() });
                }
            }
            return faces;
        }
    }

    // Stand-in for the POS system, which can't be had: its users are the POSUsers table
    public class POS
    {
        // Brings POSUsers in line with the enabled employees: removes the others, updates names, adds the missing
        public void SyncUsers()
        {
            AccessDB.Execute(@"DELETE FROM POSUsers WHERE number NOT IN (SELECT number FROM Employees WHERE enable = 1);
                UPDATE POSUsers SET name = (SELECT e.name FROM Employees e WHERE e.enable = 1 AND e.number = POSUsers.number LIMIT 1);
                INSERT OR IGNORE INTO POSUsers (number, name) SELECT number, name FROM Employees WHERE enable = 1;");
        }
    }
}
