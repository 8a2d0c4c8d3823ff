// Stand-in for the maker's AccessLogic library (AccessDevices: Devices, Doors, DevicesSchedules, DeviceRestrictTimezone)
// over SQLite: the devices, their doors, schedules and time zones, and who is on which device, in the tables of AccessTrack.sql.
using System;
using System.Collections;
using System.Data;
using DeviceConnections;

namespace AccessLogic.AccessDevices
{
    public class Devices
    {
        #region Enums

        public enum DeviceType { VFM200 }

        #endregion

        #region Members

        private Hashtable _allDevices = new Hashtable();
        private DataTable _dtDevices = new DataTable();

        // idDevices -> DeviceConnection
        public Hashtable AllDevices
        {
            get { return _allDevices; }
        }

        // The Devices table as loaded
        public DataTable DtDevices
        {
            get { return _dtDevices; }
        }

        #endregion

        #region Load

        // Fills DtDevices and AllDevices with a DeviceConnection for each row of the Devices table
        internal void LoadDevices()
        {
            _dtDevices = GetAllDevices();
            _allDevices = new Hashtable();
            foreach (DataRow row in _dtDevices.Rows)
            {
                DeviceConnection device = new DeviceConnection();
                device.IdDevice = row["idDevices"].ToString();
                device.Name = row["name"].ToString();
                device.Ip = row["ip"].ToString();
                device.ComPort = row["port"].ToString();
                device.MachineNumber = Convert.ToInt32(row["machineNumber"]);
                device.Enable = Convert.ToBoolean(row["enable"]);
                device.DeviceType = (DeviceConnection.DevicesType)Enum.Parse(typeof(DeviceConnection.DevicesType), row["type"].ToString(), true);
                string timeTrackType = row["timeTrackType"].ToString();
                if (timeTrackType != "")
                {
                    device.TimeTrackDeviceType = (DeviceConnection.TimeTrackDevicesType)Enum.Parse(typeof(DeviceConnection.TimeTrackDevicesType), timeTrackType, true);
                }
                device.SupremaMode = Convert.ToInt32(row["supremaMode"]);
                device.DeleteMovimentsAfterImport = Convert.ToBoolean(row["deleteMovimentsAfterImport"]);
                _allDevices[device.IdDevice] = device;
            }
        }

        #endregion

        #region Devices table

        public DataTable GetAllDevices()
        {
            return AccessDB.Query("SELECT * FROM Devices ORDER BY name");
        }

        public DataTable GetAllEnableDevices()
        {
            return AccessDB.Query("SELECT * FROM Devices WHERE enable = 1 ORDER BY name");
        }

        public bool IsTimeZoneDevice(DeviceConnection device)
        {
            return AccessDB.IsSet(AccessDB.Value("SELECT timeZoneDevice FROM Devices WHERE idDevices = @p0", device.IdDevice));
        }

        public static bool IsManualClosing(DataTable dtDevices, string idDevice)
        {
            return RowFlag(dtDevices, idDevice, "manualClosing");
        }

        public bool IsGetFingerPrintsSet(DataTable dtDevices, string idDevice)
        {
            return RowFlag(dtDevices, idDevice, "getFingerPrints");
        }

        public bool IsGetFacesSet(DataTable dtDevices, string idDevice)
        {
            return RowFlag(dtDevices, idDevice, "getFaces");
        }

        public bool IsGetPalmSet(DataTable dtDevices, string idDevice)
        {
            return RowFlag(dtDevices, idDevice, "getPalm");
        }

        public bool AssociateDeviceTimeZone(string idDevice, string idTimeZones)
        {
            return AccessDB.Execute("UPDATE Devices SET idTimeZones = @p1 WHERE idDevices = @p0", idDevice, idTimeZones) > 0;
        }

        // Opens the door: switches the relay on for a manual closing, else unlocks it for time seconds (the device's openTime when time is not above 0)
        public bool GrantAccess(string idDevice, DeviceConnection device, int relay, bool manualClosing, int time)
        {
            if (manualClosing)
            {
                return device.SwitchRelay(idDevice, relay, true);
            }
            int seconds = time;
            if (seconds <= 0)
            {
                seconds = Convert.ToInt32(AccessDB.Value("SELECT openTime FROM Devices WHERE idDevices = @p0", idDevice) ?? 0);
            }
            return device.UnlockDoor(idDevice, seconds, relay, false);
        }

        private static bool RowFlag(DataTable dtDevices, string idDevice, string column)
        {
            foreach (DataRow row in dtDevices.Rows)
            {
                if (row["idDevices"].ToString() == idDevice)
                {
                    return AccessDB.IsSet(row[column]);
                }
            }
            return false;
        }

        #endregion

        #region Users and visitors on a device

        public bool IsUserAlreadyInDevice(string idDevice, string idEmployee)
        {
            return AccessDB.Value("SELECT 1 FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees = @p1", idDevice, idEmployee) != null;
        }

        public bool AddUserToDevice(string idEmployee, string idDevice)
        {
            return AccessDB.Execute("INSERT INTO EmployeesDevices (idEmployees, idDevices) VALUES (@p0, @p1)", idEmployee, idDevice) > 0;
        }

        public bool DelUserInDevice(string idDevice, string idEmployee)
        {
            return AccessDB.Execute("DELETE FROM EmployeesDevices WHERE idDevices = @p0 AND idEmployees = @p1", idDevice, idEmployee) > 0;
        }

        public DataTable GetUsersInDevice(string idDevice)
        {
            return AccessDB.Query(@"SELECT e.idEmployees, e.number, e.name FROM EmployeesDevices d
                JOIN Employees e ON e.idEmployees = d.idEmployees WHERE d.idDevices = @p0 ORDER BY e.number", idDevice);
        }

        public bool IsVisitorAlreadyInDevice(string idDevice, string idVisitor)
        {
            return AccessDB.Value("SELECT 1 FROM VisitorsDevices WHERE idDevices = @p0 AND idVisitors = @p1", idDevice, idVisitor) != null;
        }

        public bool AddVisitorToDevice(string idVisitor, string idDevice)
        {
            return AccessDB.Execute("INSERT INTO VisitorsDevices (idVisitors, idDevices) VALUES (@p0, @p1)", idVisitor, idDevice) > 0;
        }

        public bool DelVisitorInDevice(string idVisitor, string idDevice)
        {
            return AccessDB.Execute("DELETE FROM VisitorsDevices WHERE idVisitors = @p0 AND idDevices = @p1", idVisitor, idDevice) > 0;
        }

        public DataTable GetVisitorsInDevice(string idDevice)
        {
            return AccessDB.Query(@"SELECT v.idVisitors, v.number, v.name FROM VisitorsDevices d
                JOIN Visitors v ON v.idVisitors = d.idVisitors WHERE d.idDevices = @p0 ORDER BY v.number", idDevice);
        }

        #endregion
    }

    // A door of a device: its moviment type ("-1": the device schedule decides) and direction
    public class Doors
    {
        #region Members

        public string IdDoor { get; private set; } = "";

        public string MovimentType { get; private set; } = "";

        public string DoorMovimentType { get; private set; } = "";

        #endregion

        #region Methods

        // Loads the door of the device with that number; false (and the defaults) when there is none
        public bool LoadDoor(string idDevice, int doorNumber)
        {
            DataTable dt = AccessDB.Query("SELECT idDoors, movimentType, doorMovimentType FROM Doors WHERE idDevices = @p0 AND doorNumber = @p1 LIMIT 1", idDevice, doorNumber);
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            IdDoor = dt.Rows[0]["idDoors"].ToString();
            MovimentType = dt.Rows[0]["movimentType"].ToString();
            DoorMovimentType = dt.Rows[0]["doorMovimentType"].ToString();
            return true;
        }

        #endregion
    }

    // The hours of the day a device lets people through
    public class DevicesSchedules
    {
        #region Members

        private string _startTime = "";
        private string _endTime = "";

        #endregion

        #region Methods

        // True when a schedule of the device covers the time of day of the date; the schedule found goes in schedule
        public bool IsMovementInSchedule(string idDevice, DateTime date, ref DevicesSchedules schedule)
        {
            DataTable dt = AccessDB.Query(@"SELECT startTime, endTime FROM DevicesSchedules
                WHERE idDevices = @p0 AND startTime <= @p1 AND endTime >= @p1 ORDER BY startTime LIMIT 1", idDevice, date.ToString("HH:mm"));
            if (dt.Rows.Count == 0)
            {
                return false;
            }
            if (schedule == null)
            {
                schedule = new DevicesSchedules();
            }
            schedule._startTime = dt.Rows[0]["startTime"].ToString();
            schedule._endTime = dt.Rows[0]["endTime"].ToString();
            return true;
        }

        // " (HH:mm-HH:mm)"
        public string GetStringHourInterval()
        {
            return string.Format(" ({0}-{1})", _startTime, _endTime);
        }

        #endregion
    }

    public class DeviceRestrictTimezone
    {
        // The device's first restriction time zone, or the empty GUID when it has none
        public string GetFirstDeviceRestrictTimezone(string idDevice)
        {
            object id = AccessDB.Value("SELECT idTimeZones FROM DeviceRestrictTimezones WHERE idDevices = @p0 ORDER BY rowid LIMIT 1", idDevice);
            return id == null ? Guid.Empty.ToString() : id.ToString();
        }
    }
}
