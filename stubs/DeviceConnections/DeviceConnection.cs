// Device stand-in: replaces the ZK, Virdi and Suprema terminals and their SDKs, which can't be had here.
// It keeps a terminal's memory (users, log, time zones, inBio tables, relays, clock, config) in memory,
// and plays the person at the terminal with Punch, PresentCard and PresentFinger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DeviceConnections
{
    /// <summary>
    /// A real-time punch of a terminal
    /// </summary>
    public delegate void AttTransactionEventHandler(DeviceConnection device, int enrollNumber, DateTime date, int verifyMethod, int doorNumber, int eventType, string workCode, string cardNumber);

    public class DeviceConnection
    {
        #region Enums

        public enum DevicesType { ZkInbio = 1, InBio = ZkInbio, RS232, VFC2, VEF700, VEF400, VExpress, VEF330, VFIPE, VSPEC, VLE, VPFIP, VWIN, VBnW, VBIO, VBnW_20, VBIO20 }

        public enum TimeTrackDevicesType
        {
            DEVICE_SUPREMA_biostar2 = 1, DEVICE_SUPREMA_biostar2lite, DEVICE_SUPREMA_well2, DEVICE_inBIO160, DEVICE_inBIO260, InBio260 = DEVICE_inBIO260,
            DEVICE_inBIO460, DEVICE_inBIOW2, DEVICE_inBIO_F7, DEVICE_inBIO_F6H, DEVICE_inBIO_F6I, DEVICE_inBIO_F7_TA, VEW602, TIMEMATE20, TIMEMATE21,
            S60_AC_PRO, S460_AC_PRO, PORT_CONTROLLER_P5, S360_AC_PRO, S460_ACC5_RO, S460_ACC5_TCP_IP, ES_360, ES_380, HID_SDK
        }

        #endregion

        #region Members

        /// <summary>
        /// The devices table's type of a ZK inBio
        /// </summary>
        public const string oidDevicesTypeZKInbio = "ZkInbio";

        public SupremaServer _supremaServer;

        public event AttTransactionEventHandler OnAttTransaction;

        public string IdDevice { get; set; }
        public string Name { get; set; }
        public string Ip { get; set; }
        public string ComPort { get; set; }
        public int MachineNumber { get; set; }
        public bool Enable { get; set; }
        public bool Connected { get; private set; }
        public DevicesType DeviceType { get; set; }
        public TimeTrackDevicesType TimeTrackDeviceType { get; set; }
        public int SupremaMode { get; set; }
        public bool DeleteMovimentsAfterImport { get; set; }

        // the device's memory (one lock: the service's timers and TCP threads all reach it)
        private readonly object _sync = new object();
        private readonly SortedDictionary<int, User> _users = new SortedDictionary<int, User>();
        private readonly List<object[]> _log = new List<object[]>();
        private readonly SortedDictionary<int, Hashtable> _timeZones = new SortedDictionary<int, Hashtable>();
        private readonly Dictionary<string, InbioTable> _inbioTables = new Dictionary<string, InbioTable>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _inbioParameters = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>();
        private readonly SortedDictionary<int, DateTime> _relaysOnUntil = new SortedDictionary<int, DateTime>();
        private readonly Hashtable _readTags = new Hashtable();
        private DateTime[] _accessPeriods;
        private TimeSpan _clockOffset = new DateTime(2000, 1, 1) - DateTime.Now; // the clock starts at power-on
        private bool _inUse = true, _realTimeReads;
        private string _lastCard = "";
        private byte[] _fingerOnReader;

        // the log's columns, in the order of a record
        private static readonly object[] LogColumns = { "dwEnrollNumber", typeof(int), "dwVerifyMode", typeof(int), "dwInOUTMode", typeof(int), "dwWorkCode", typeof(string),
            "dwDate", typeof(DateTime), "doorID", typeof(int), "tnaEvent", typeof(int), "eventType", typeof(int) };

        private class User
        {
            public int Number, Privilege, CardCustomId;
            public string Name = "", Password = "", Card = "";
            public bool Enabled = true;
            public SortedDictionary<int, Finger> Fingers = new SortedDictionary<int, Finger>();
            public SortedDictionary<int, string> Faces = new SortedDictionary<int, string>();
            public List<int> TimeZones = new List<int>();
        }

        private class Finger
        {
            public string Template;
            public byte[] Bytes;
            public string Text { get { return Bytes != null && Bytes.Length > 0 ? Convert.ToBase64String(Bytes) : Template; } } // Base64
        }

        // an inBio table: rows of field=value, the fields in the order first seen
        private class InbioTable { public List<string> Fields = new List<string>(); public List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>(); }

        #endregion

        #region Connection

        public void InitSDK() { } // nothing to load: the stand-in has no SDK

        public bool ConnectEthernet()
        {
            lock (_sync)
            {
                Connected = !string.IsNullOrEmpty(Ip);
                if (Connected && SupremaMode == 1) (_supremaServer = SupremaServer.Instance).Connect(Ip); // through the one Suprema server
                return Connected;
            }
        }

        public bool ConnectCOM() { lock (_sync) { return Connected = !string.IsNullOrEmpty(ComPort); } }
        public void Disconnect() { lock (_sync) { Connected = false; if (_supremaServer != null) _supremaServer.Disconnect(Ip); } }

        public void EnableDevice(bool enable) { lock (_sync) { _inUse = enable; } }
        public bool RefreshData() { return Connected; }
        public void StartRealTimeReads() { lock (_sync) { _realTimeReads = true; } }
        public void StopRealTimeReads() { lock (_sync) { _realTimeReads = false; } }

        #endregion

        #region Users

        public bool SetUserInfo(int enrollNumber, string name, string password, int privilege, bool enabled, string card, bool hasAccess, string group)
        {
            return OnDevice(() => { FillUser(enrollNumber, name, password, privilege, enabled, card); return true; });
        }

        public bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, uint card, int fingerCount, byte[] fingers, int cardCustomID, int timeZone, byte[] face)
        {
            return OnDevice(() =>
            {
                User user = FillUser(enrollNumber, name, password > 0 ? password.ToString() : "", privilege, enabled, card.ToString()); // 0 or -1: no password
                user.CardCustomId = cardCustomID;
                user.TimeZones = new List<int> { timeZone };
                // the fingers come one after another, each in a slot of the same size
                user.Fingers.Clear();
                int size = fingers != null && fingerCount > 0 ? fingers.Length / fingerCount : 0;
                for (int i = 0; size > 0 && i < fingerCount; i++)
                    user.Fingers[i] = new Finger { Bytes = fingers.Skip(i * size).Take(size).ToArray() };
                if (face != null && face.Length > 0) user.Faces[50] = Convert.ToBase64String(face);
                return true;
            });
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password)
        {
            return SetEnrollData(enrollNumber, fingerIndex, flag, template, password, null);
        }

        public bool SetEnrollData(int enrollNumber, int fingerIndex, int flag, string template, int password, byte[] templateBytes)
        {
            if (fingerIndex < 0 || (string.IsNullOrEmpty(template) && (templateBytes == null || templateBytes.Length == 0))) return false;
            return OnUser(enrollNumber, user => { user.Fingers[fingerIndex] = new Finger { Template = template, Bytes = templateBytes }; return true; });
        }

        public bool SetFace(int machineNumber, int enrollNumber, int faceIndex, string template, int length)
        {
            if (string.IsNullOrEmpty(template)) return false;
            return OnUser(enrollNumber, user => { user.Faces[faceIndex] = length > 0 && length < template.Length ? template.Substring(0, length) : template; return true; });
        }

        public bool DeleteEnrollData(int enrollNumber, int backupNumber)
        {
            // 12: the whole user, 0-9: a finger
            return OnUser(enrollNumber, user => backupNumber == 12 ? _users.Remove(enrollNumber) : backupNumber >= 0 && backupNumber <= 9 && user.Fingers.Remove(backupNumber));
        }

        public bool ClearAdministrators()
        {
            return OnDevice(() => { foreach (User user in _users.Values) user.Privilege = 0; return true; });
        }

        public DataTable GetAllUserInfo(bool fingerPrints, bool faces, bool palm)
        {
            // palm: the stand-in keeps no palms
            DataTable dt = NewTable("dwEnrollNumber", typeof(int), "name", typeof(string), "password", typeof(string), "privilege", typeof(int),
                "enabled", typeof(bool), "card", typeof(string), "timeZones", typeof(string), "fingerCount", typeof(int));
            if (fingerPrints) dt.Columns.Add("fingerPrints", typeof(string));
            if (faces) dt.Columns.Add("faceCount", typeof(int));
            OnDevice(() =>
            {
                foreach (User u in _users.Values)
                {
                    DataRow row = dt.Rows.Add(u.Number, u.Name, u.Password, u.Privilege, u.Enabled, u.Card, string.Join(",", u.TimeZones), u.Fingers.Count);
                    if (fingerPrints) row["fingerPrints"] = string.Join(" ", u.Fingers.Values.Select(f => f.Text));
                    if (faces) row["faceCount"] = u.Faces.Count;
                }
                return true;
            });
            return dt;
        }

        public DataTable GetAllUserInfoInbioDoors(bool fingerPrints, int doors)
        {
            DataTable dt = GetAllUserInfo(fingerPrints, false, false);
            dt.Columns.Add("AuthorizeDoorId", typeof(int));
            lock (_sync)
            {
                InbioTable authorize = GetTable("userauthorize");
                foreach (DataRow row in dt.Select())
                {
                    Dictionary<string, string> auth = authorize.Rows.FirstOrDefault(r => Value(r, "Pin") == row["dwEnrollNumber"].ToString());
                    int.TryParse(auth == null ? "" : Value(auth, "AuthorizeDoorId"), out int mask);
                    row["AuthorizeDoorId"] = mask;
                    if (doors > 0 && (mask & doors) == 0) dt.Rows.Remove(row);
                }
            }
            return dt;
        }

        public bool SetUserTZ(int enrollNumber, ArrayList timeZones)
        {
            // the device only knows numbered time zones
            string[] texts = (timeZones ?? new ArrayList()).Cast<object>().Select(Convert.ToString).ToArray();
            if (timeZones == null || texts.Any(t => !int.TryParse(t, out _))) return false;
            return OnUser(enrollNumber, user => { user.TimeZones = texts.Select(int.Parse).ToList(); return true; });
        }

        public bool SetTZInfo(int timeZoneNumber, Hashtable schedules)
        {
            return schedules != null && OnDevice(() => { _timeZones[timeZoneNumber] = (Hashtable)schedules.Clone(); return true; });
        }

        public bool SetUserAuthorize(string pin, string timeZone, int doors)
        {
            return !string.IsNullOrEmpty(pin) && OnDevice(() => AddRows("userauthorize", string.Format("Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}", pin, timeZone, doors)) > 0);
        }

        #endregion

        #region Log and clock

        public DataTable GetGeneralLogData(bool betweenDates, DateTime from, DateTime to)
        {
            DataTable dt = NewTable(LogColumns);
            OnDevice(() => { foreach (object[] r in _log.Where(r => InPeriod(r, betweenDates, from, to))) dt.Rows.Add(r); return true; });
            return dt;
        }

        public bool ClearLog(bool betweenDates, DateTime from, DateTime to)
        {
            return OnDevice(() => { _log.RemoveAll(r => InPeriod(r, betweenDates, from, to)); return true; });
        }

        public bool SetDeviceTime(int machineNumber)
        {
            return OnDevice(() => { _clockOffset = TimeSpan.Zero; return true; }); // the PC's time
        }

        public bool SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            return OnDevice(() => { _accessPeriods = new[] { startTime1, stopTime1, startTime2, stopTime2, startTime3, stopTime3 }; return true; });
        }

        #endregion

        #region Terminal

        public byte[] StartEnrollWithReturn(int enrollNumber, int fingerIndex)
        {
            byte[] template = null;
            OnDevice(() => { template = _fingerOnReader; _fingerOnReader = null; return true; }); // taken from the reader
            return template;
        }

        public string ReadCardWithReturn()
        {
            string card = "";
            OnDevice(() => { card = _lastCard; _lastCard = ""; return true; });
            return card;
        }

        public string ReadSystemInfo()
        {
            lock (_sync)
            {
                if (!Connected) return "";
                return OneLine(string.Format("Name={0};MachineNumber={1};Time={2:yyyy-MM-dd HH:mm:ss};Users={3};Administrators={4};Fingers={5};Faces={6};Records={7};RelaysOn={8}",
                    Name, MachineNumber, DateTime.Now + _clockOffset, _users.Count, _users.Values.Count(u => u.Privilege > 0), _users.Values.Sum(u => u.Fingers.Count),
                    _users.Values.Sum(u => u.Faces.Count), _log.Count, string.Join(",", _relaysOnUntil.Where(r => r.Value > DateTime.Now).Select(r => r.Key))));
            }
        }

        public string ReadConfig()
        {
            lock (_sync)
            {
                if (!Connected) return "";
                List<string> parts = _config.Select(c => c.Key + "=" + c.Value).ToList();
                parts.Add("AccessPeriods=" + (_accessPeriods == null ? "" : string.Join(",", Enumerable.Range(0, 3).Select(i =>
                    _accessPeriods[2 * i].ToString("HH:mm") + "-" + _accessPeriods[2 * i + 1].ToString("HH:mm")))));
                parts.Add("TimeZones=" + string.Join(",", _timeZones.Select(t => t.Key + ":" + t.Value.Count))); // number:intervals
                parts.AddRange(_inbioParameters.Select(p => p.Key + "=" + p.Value));
                return OneLine(string.Join(";", parts));
            }
        }

        public bool SetConfigurations(bool getFingerPrints, bool getFaces, bool getPalm, string dispTime, string ipName, string connectTimeout, string port, string deviceName)
        {
            object[] values = { "GetFingerPrints", getFingerPrints, "GetFaces", getFaces, "GetPalm", getPalm, "DispTime", dispTime,
                "IpName", ipName, "ConnectTimeout", connectTimeout, "Port", port, "DeviceName", deviceName };
            return OnDevice(() => { for (int i = 0; i < values.Length; i += 2) _config[(string)values[i]] = Convert.ToString(values[i + 1]); return true; });
        }

        #endregion

        #region InBio

        public bool setInbioParameters(string parameters)
        {
            // Key=value pairs, separated by ',' or lines
            List<string[]> pairs = (parameters ?? "").Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.IndexOf('=') > 0).Select(p => p.Split(new[] { '=' }, 2)).ToList();
            return pairs.Count > 0 && OnDevice(() => { foreach (string[] p in pairs) _inbioParameters[p[0].Trim()] = p[1].Trim(); return true; });
        }

        public bool setInbioEvents(string events) { return OnDevice(() => AddRows("inoutfun", events) > 0); }
        public bool deleteInbioEvents(string events) { return OnDevice(() => DeleteRows("inoutfun", events) >= 0); }

        public bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            return OnDevice(() => AddRows("multimcard", string.Format("Index={0}\tDoorId={1}\tGroup1={2}\tGroup2={3}\tGroup3={4}\tGroup4={5}\tGroup5={6}",
                index, doorId, group1, group2, group3, group4, group5)) > 0);
        }

        public bool deleteInbioMultiCard(string index, string doorId) { return OnDevice(() => DeleteRows("multimcard", "Index=" + index) > 0); }

        public bool InbioData(int operation, string table, string data, string fieldNames, string options, ref string result)
        {
            if (string.IsNullOrEmpty(table)) return false;
            if (operation == 1) return OnDevice(() => AddRows(table, data) > 0);
            if (operation == 2) return OnDevice(() => DeleteRows(table, data) >= 0);
            string read = null;
            if (operation == 0 && OnDevice(() => (read = ReadTable(table)) != null)) result = read;
            return read != null;
        }

        #endregion

        #region Relays and tags

        public bool SwitchRelay(string idDevice, int relay, bool on)
        {
            return OnDevice(() => { if (on) _relaysOnUntil[relay] = DateTime.MaxValue; else _relaysOnUntil.Remove(relay); return true; });
        }

        public bool UnlockDoor(string idDevice, int seconds, int relay, bool manualClosing)
        {
            return OnDevice(() => { _relaysOnUntil[relay] = DateTime.Now.AddSeconds(seconds); return true; }); // reads as off once the time is past
        }

        public void RemoveIDFromHashTable(string idTag) { lock (_sync) { if (idTag != null) _readTags.Remove(idTag); } }

        #endregion

        #region Person at the terminal (stand-in only)

        public bool Punch(int enrollNumber, DateTime date, int verifyMethod, int inOutMode, int doorNumber, int eventType, string workCode, string cardNumber)
        {
            bool raise = false;
            if (!OnDevice(() =>
            {
                if (!_inUse) return false; // a disabled terminal refuses punches
                _log.Add(new object[] { enrollNumber, verifyMethod, inOutMode, workCode ?? "", date, doorNumber, eventType, eventType });
                raise = _realTimeReads;
                return true;
            })) return false;
            AttTransactionEventHandler handler = OnAttTransaction;
            if (raise && handler != null) handler(this, enrollNumber, date, verifyMethod, doorNumber, eventType, workCode, cardNumber);
            return true;
        }

        public bool PresentCard(string cardNumber)
        {
            // a tag read lately is refused until the tag reader releases it
            return !string.IsNullOrEmpty(cardNumber) && OnDevice(() =>
            {
                if (_readTags.ContainsKey(cardNumber)) return false;
                _readTags[cardNumber] = DateTime.Now;
                _lastCard = cardNumber;
                return true;
            });
        }

        public void PresentFinger(byte[] template) { lock (_sync) { _fingerOnReader = template; } }

        #endregion

        #region Private helpers

        // runs on the device's memory, when connected
        private bool OnDevice(Func<bool> action) { lock (_sync) { return Connected && action(); } }

        private bool OnUser(int number, Func<User, bool> action) { return OnDevice(() => _users.TryGetValue(number, out User user) && action(user)); }

        private User FillUser(int number, string name, string password, int privilege, bool enabled, string card)
        {
            if (!_users.TryGetValue(number, out User user)) _users[number] = user = new User { Number = number };
            user.Name = name ?? "";
            user.Password = password ?? "";
            user.Privilege = privilege;
            user.Enabled = enabled;
            user.Card = card == null || card == "0" ? "" : card; // card 0: no card
            return user;
        }

        private static DataTable NewTable(params object[] columns)
        {
            DataTable dt = new DataTable();
            for (int i = 0; i < columns.Length; i += 2) dt.Columns.Add((string)columns[i], (Type)columns[i + 1]);
            return dt;
        }

        private static bool InPeriod(object[] record, bool betweenDates, DateTime from, DateTime to) { return !betweenDates || ((DateTime)record[4] >= from && (DateTime)record[4] <= to); }
        private static string OneLine(string text) { return text.Replace("\r", " ").Replace("\n", " "); }
        private static string Value(Dictionary<string, string> row, string field) { return row.TryGetValue(field, out string value) ? value : ""; }

        private InbioTable GetTable(string name)
        {
            if (_inbioTables.TryGetValue(name, out InbioTable table)) return table;
            _inbioTables[name] = table = new InbioTable();
            if (name.Equals("userauthorize", StringComparison.OrdinalIgnoreCase)) table.Fields.AddRange(new[] { "Pin", "AuthorizeTimezoneId", "AuthorizeDoorId" });
            return table;
        }

        // a table as the SDK's CSV buffer: a header line, a line a row, lines ending in "\r\n", then "\0"
        private string ReadTable(string name)
        {
            InbioTable t = GetTable(name);
            return string.Join(",", t.Fields) + "\r\n" + string.Concat(t.Rows.Select(r => string.Join(",", t.Fields.Select(f => Value(r, f))) + "\r\n")) + "\0";
        }

        // lines of "Field=value\tField=value", the fields in the order given
        private static List<List<string[]>> ParseRows(string data)
        {
            return (data ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t').Where(f => f.IndexOf('=') > 0).Select(f => f.Split(new[] { '=' }, 2).Select(s => s.Trim()).ToArray()).ToList())
                .Where(row => row.Count > 0).ToList();
        }

        // adds the rows; a row with the same first field value (the key) replaces the old one
        private int AddRows(string tableName, string data)
        {
            InbioTable table = GetTable(tableName);
            List<List<string[]>> rows = ParseRows(data);
            foreach (List<string[]> fields in rows)
            {
                table.Fields.AddRange(fields.Select(f => f[0]).Where(f => !table.Fields.Contains(f, StringComparer.OrdinalIgnoreCase)));
                Dictionary<string, string> row = fields.GroupBy(f => f[0], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.OrdinalIgnoreCase);
                int old = table.Rows.FindIndex(r => Value(r, fields[0][0]) == fields[0][1]);
                if (old >= 0) table.Rows[old] = row;
                else table.Rows.Add(row);
            }
            return rows.Count;
        }

        // deletes the rows matching every field of a line; -1 when no line was given
        private int DeleteRows(string tableName, string data)
        {
            List<List<string[]>> filters = ParseRows(data);
            InbioTable table = GetTable(tableName);
            return filters.Count == 0 ? -1 : filters.Sum(filter => table.Rows.RemoveAll(r => filter.All(f => Value(r, f[0]) == f[1])));
        }

        #endregion
    }

    /// <summary>
    /// Stand-in for the Suprema server that connects the devices of SupremaMode 1
    /// </summary>
    public class SupremaServer
    {
        internal static readonly SupremaServer Instance = new SupremaServer();
        private static readonly HashSet<string> _connectedIps = new HashSet<string>();

        public bool checkConnect(string ip) { lock (_connectedIps) { return ip != null && _connectedIps.Contains(ip); } }
        internal void Connect(string ip) { lock (_connectedIps) { _connectedIps.Add(ip); } }
        internal void Disconnect(string ip) { lock (_connectedIps) { if (ip != null) _connectedIps.Remove(ip); } }
    }
}
