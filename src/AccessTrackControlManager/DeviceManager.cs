/*
 * Manages the device connections that the AccessTrack instance holds in a hashtable keyed by
 * device id, and exposes operations that callers run by that id. These operations push an
 * employee's data, card, fingerprints and InBio door schedule to a terminal, pull offline logs
 * into the MovimentsFromDevice table, list users, change time zones, delete users or
 * administrators, and read or write configuration. Most public methods first look the id up in the
 * shared hashtable and return false, null or an empty result when the id is absent or the device
 * is not connected. The constructor subscribes a static handler to each device's transaction event
 * and starts real-time reads on enabled devices. That handler routes every punch through
 * _punchesManager, the most recently constructed manager.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using DeviceConnections;
using AccessLogic;
using AccessLogic.AccessEntities;
using AccessLogic.AccessDevices;

#endregion

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region Var

        //Terminais: key idDevice, value DeviceConnection
        Hashtable _deviceList;
        /// <summary>
        /// Supplies the device table through Devs.AllDevices and the AccessLogger that every method
        /// writes to.
        /// </summary>
        AccessLogic.AccessTrack _acTrack;

        //O gestor que regista as picagens dos terminais: o último criado
        static DeviceManager _punchesManager;

        /// <summary>
        /// Returns the same Hashtable the manager reads from, so entries a caller adds or removes
        /// are seen by every method here.
        /// </summary>
        public Hashtable DeviceList
        {
            get { return _deviceList; }
        }

        /// <summary>
        /// Optional; when it is null, broadcastTCPMessage sends nothing.
        /// </summary>
        public TCP_MessagesManager TCP_Manager { get; set; }

        #endregion

        #region Constructors

        public DeviceManager(AccessLogic.AccessTrack acTrack)
        {
            _acTrack = acTrack;
            // The hashtable is shared with acTrack.Devs rather than copied, so this manager works
            // on the same DeviceConnection objects as the rest of AccessTrack.
            _deviceList = _acTrack.Devs.AllDevices;
            // The static field is overwritten by each new manager, so punches from all devices are
            // registered through the last one built.
            _punchesManager = this;

            foreach (DeviceConnection device in _deviceList.Values)
            {
                // The handler is static, so removing it before adding it leaves exactly one
                // subscription per device even when several managers are built over the same
                // devices.
                device.OnAttTransaction -= device_OnAttTransaction;
                device.OnAttTransaction += device_OnAttTransaction;
                // Disabled devices keep the handler but are neither connected nor read; enabled
                // ones are connected before real-time reads start.
                if (device.Enable)
                {
                    ConnectDevice(device.IdDevice);
                    device.StartRealTimeReads();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false when the id is unknown, the device stays disconnected or enrollNumber
        /// matches no employee; otherwise it returns the result of SetUserInfo. Fingerprints, the
        /// database link and the InBio schedule follow only when that call succeeds.
        /// </summary>
        public bool SetUserDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int previlege, int doorsInBio)
        {
            if (!_deviceList.ContainsKey(deviceID))
                return false;

            DeviceConnection device = (DeviceConnection)_deviceList[deviceID];
            if (!device.Connected)
            {
                // Makes a single reconnect attempt over Ethernet, then checks the flag again
                // below.
                device.ConnectEthernet();
            }
            if (!device.Connected)
            {
                _acTrack.AccessLogger.Debug("Device is not connected: " + device.Name);
                return false;
            }

            Employees employees = new Employees();
            DataTable dtEmployee = employees.GetEmployeeFromNumber(enrollNumber, false);
            if (dtEmployee == null || dtEmployee.Rows.Count == 0)
                return false;
            string idEmployee = dtEmployee.Rows[0]["idEmployees"].ToString();
            // Only the first employee row is used; the stored password is sent only when
            // hasPassword is set.
            string password = hasPassword ? dtEmployee.Rows[0]["password"].ToString() : "";

            string cardNumber = "";
            if (hasCard)
            {
                DataTable dtCard = new Cards().GetEmployeeRFID_Card(idEmployee);
                // Only the first card row is checked and used, so an inactive first card means no
                // card number is sent even if a later row is active.
                if (dtCard != null && dtCard.Rows.Count > 0 && HasEmployeeActiveCard(dtCard))
                    cardNumber = dtCard.Rows[0]["number"].ToString();
            }

            _acTrack.AccessLogger.Debug("send employee: " + enrollNumber);
            bool result = device.SetUserInfo(enrollNumber, dtEmployee.Rows[0]["name"].ToString(), password, previlege, hasAccess, cardNumber, hasAccess, "");

            if (result && hasFingerPrint)
            {
                FingerPrints fingerPrints = new FingerPrints();
                // A null result from the database becomes an empty table so that the filter below
                // always receives a table.
                DataTable dtFingers = fingerPrints.GetEmployeeFingerPrint(idEmployee) ?? new DataTable();
                foreach (FingerPrints fingerData in fingerPrints.GetFilteredFingerPrintsList(dtFingers, device.DeviceType, idEmployee))
                {
                    // Convert.ToInt32 on the fingerprint's Password throws on non-numeric text;
                    // nothing here catches that, so it reaches the caller after the user has
                    // already been written.
                    device.SetEnrollData(enrollNumber, fingerData.Index, 0, fingerData.TemplateStr, Convert.ToInt32(fingerData.Password));
                }
            }
            // Runs whether or not SetUserInfo succeeded.
            device.RefreshData();

            Devices devices = new Devices();
            // Guards against a duplicate employee-device link row when the same employee is sent
            // again.
            if (result && !devices.IsUserAlreadyInDevice(device.IdDevice, idEmployee))
                devices.AddUserToDevice(idEmployee, device.IdDevice);

            if (result)
            {
                // ScheduleToInBio does nothing unless the device is a connected ZkInbio and
                // doorsInBio is neither 0 nor -1.
                ScheduleToInBio(device, idEmployee, enrollNumber, doorsInBio);
            }
            return result;
        }

        /// <summary>
        /// Reads "active" from row 0 only, so the table must have at least one row; a DBNull value
        /// makes Convert.ToBoolean throw.
        /// </summary>
        public bool HasEmployeeActiveCard(DataTable dtCard)
        {
            return Convert.ToBoolean(dtCard.Rows[0]["active"]);
        }

        //Os templates das digitais, cada um num espaço de templateLength bytes
        public byte[] FingerprintsToBytes(ArrayList fingers, int templateLength)
        {
            // Each template gets a fixed slot of templateLength bytes. For example, with 3
            // templates and a length of 512 the array holds 1536 bytes, the third template starts
            // at 1024, shorter templates leave trailing zeros and longer ones are cut at 512.
            byte[] bytes = new byte[fingers.Count * templateLength];
            for (int i = 0; i < fingers.Count; i++)
            {
                // Every element of fingers must be a FingerPrints, otherwise the cast throws.
                byte[] template = ((FingerPrints)fingers[i]).TemplateBytes;
                Array.Copy(template, 0, bytes, i * templateLength, Math.Min(template.Length, templateLength));
            }
            return bytes;
        }

        /// <summary>
        /// Returns an empty table when the id is unknown or the device is disconnected. Otherwise
        /// it copies log rows newer than the last imported one into the database, may clear the
        /// device log, and returns the stored movements. If an exception occurs, the returned table
        /// is whatever dt last held, which can be the raw device log.
        /// </summary>
        public DataTable GetMovimentsOffLineDevice(string deviceID)
        {
            DataTable dt = new DataTable();

            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];

                if (tmpDevConn.Connected)
                {
                    //Off Line Devices
                    tmpDevConn.StopRealTimeReads();

                    //Verify if the moviment is already imported.
                    try
                    {
                        dt = tmpDevConn.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
                        Moviments m = new Moviments();
                        // Baseline used when nothing has been imported yet, so every log row dated
                        // after it is taken.
                        DateTime lastMovDevice = new DateTime(2000, 1, 1);
                        DataTable dtT = m.GetMovimentsFromDevice(tmpDevConn.IdDevice, false); //Get the imported moviments
                        if (dtT != null && dtT.Rows.Count > 0)
                        {
                            try
                            {
                                // Treats the last row of the imported set as the newest import,
                                // which relies on that query returning rows in date order; an
                                // unparsable date leaves the baseline in place.
                                lastMovDevice = Convert.ToDateTime(dtT.Rows[dtT.Rows.Count - 1]["dwDate"]);
                            }
                            catch (Exception e)
                            {
                                _acTrack.AccessLogger.Error("", e);
                            }
                        }

                        // A stored date in the future would otherwise hide every current log row;
                        // clamping it to now lets rows up to the present through the filter below.
                        if (lastMovDevice > DateTime.Now)
                        {
                            lastMovDevice = DateTime.Now;
                        }

                        // The same yyyy-MM-dd HH:mm:ss pattern is used here and in the SQL so that
                        // the comparison and the insert see the same dates.
                        DataRow[] mvs = dt.Select(string.Format("dwDate > '{0}'", lastMovDevice.ToString("yyyy-MM-dd HH:mm:ss"))); //Select only the not imported ones.

                        // Every batch begins with this statement so that SQL Server reads the
                        // yyyy-MM-dd literals as year-month-day whatever the session language is.
                        string querySql = "SET DATEFORMAT ymd ";
                        int count = 0;
                        bool batchesImported = true;
                        foreach (DataRow row in mvs)
                        {
                            // Repeats the date test in code, so that only rows strictly newer than
                            // lastMovDevice are inserted even if the Select expression compares
                            // differently.
                            if (Convert.ToDateTime(row["dwDate"]) > lastMovDevice)
                            {
                                //log the device work code
                                _acTrack.AccessLogger.Debug(String.Format("dwEnrollNumber: {0}, dwVerifyMode: {1}, dwInOUTMode: {2}, dwWorkCode: {3}, dwDate: {4}, doorID: {5}, tnaEvent: {6}, eventType: {7} ",
                                    row["dwEnrollNumber"].ToString(), row["dwVerifyMode"].ToString(), row["dwInOUTMode"].ToString(), row["dwWorkCode"].ToString(),
                                    Convert.ToDateTime(row["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff"), row["doorID"].ToString(), row["tnaEvent"].ToString(), row["eventType"].ToString()));

                                // Each row becomes an insert guarded by an exact match on every
                                // logged column, so running the import again skips rows already
                                // stored. Rows are written with imported = 0 and createdAt = now,
                                // and each text value passes through EscapeSqlValue.
                                querySql += string.Format(@"
if not exists (select * from MovimentsFromDevice WHERE [idDevices] = '{0}' AND dwEnrollNumber = '{1}' AND dwVerifyMode = '{2}' AND dwInOUTMode = '{3}' AND dwWorkCode = '{4}' AND dwDate = '{5}' AND doorID = '{6}' AND tnaEvent = '{7}' AND eventType = '{8}')
INSERT INTO [MovimentsFromDevice] (idDevices, dwEnrollNumber, dwVerifyMode, dwInOUTMode, dwWorkCode, dwDate, doorID, tnaEvent, eventType, imported, createdAt) 
VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}', '{9}', '{10}');
",
                                        EscapeSqlValue(tmpDevConn.IdDevice), EscapeSqlValue(row["dwEnrollNumber"]), EscapeSqlValue(row["dwVerifyMode"]), EscapeSqlValue(row["dwInOUTMode"]), EscapeSqlValue(row["dwWorkCode"]),
                                        Convert.ToDateTime(row["dwDate"]).ToString("yyyy-MM-dd HH:mm:ss"), EscapeSqlValue(row["doorID"]), EscapeSqlValue(row["tnaEvent"]), EscapeSqlValue(row["eventType"]),
                                        0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                                count = count + 1;
                                // Sends statements in batches of 100. For example, 250 new rows
                                // give two batches inside the loop and a final call for the
                                // remaining 50.
                                if (count == 100)
                                {
                                    // A negative result from any batch sets the flag to false for
                                    // the rest of the run, which prevents the device log from
                                    // being cleared.
                                    batchesImported &= m.ExecuteQueries(querySql) >= 0;
                                    querySql = "SET DATEFORMAT ymd ";
                                    count = 0;
                                }
                            }
                        }

                        // The final call always runs, even with nothing queued but the SET
                        // statement. The device log is cleared only when every batch succeeded and
                        // the device is configured to delete after import.
                        if (m.ExecuteQueries(querySql) >= 0 && batchesImported)
                        {
                            if (tmpDevConn.DeleteMovimentsAfterImport)
                            {
                                tmpDevConn.ClearLog(false, DateTime.Now, DateTime.Now);
                            }
                        }

                        // The value returned is the stored table from the database, not the log
                        // read from the device.
                        dt = m.GetMovimentsFromDevice(tmpDevConn.IdDevice, true); //Get all moviments from this device
                    }
                    catch (Exception e)
                    {
                        _acTrack.AccessLogger.Error("", e);
                    }
                    // Sits outside the try, so real-time reads resume even when the import throws.
                    tmpDevConn.StartRealTimeReads();
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns an empty table on an unknown id, a disconnected device or any exception. Each
        /// biometric flag is read in its own try, so a failed lookup only leaves that flag false.
        /// </summary>
        public DataTable GetUsersOnDevice(string deviceID, int doorsInBio)
        {
            DataTable dt = new DataTable();

            try
            {
                if (_deviceList.ContainsKey(deviceID))
                {
                    DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];

                    if (tmpDevConn.Connected)
                    {
                        //recupera informacao no user para saber se e para recuperar as biometrias ou n
                        Devices devices = new Devices();
                        bool getFingerPrints = false;
                        try
                        {
                            // The device list is fetched again for each of the three flags.
                            getFingerPrints = devices.IsGetFingerPrintsSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getFingerPrints: ", ex);
                        }

                        bool getFaces = false;
                        try
                        {
                            getFaces = devices.IsGetFacesSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getFace: ", ex);
                        }

                        bool getPalm = false;
                        try
                        {
                            getPalm = devices.IsGetPalmSet(devices.GetAllDevices(), deviceID);
                        }
                        catch (Exception ex)
                        {
                            _acTrack.AccessLogger.Error("error getPalm: ", ex);
                        }

                        // InBio260 terminals are read through the door-aware call with doorsInBio;
                        // the face and palm flags are not passed for them.
                        if (tmpDevConn.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.InBio260)
                        {
                            dt = tmpDevConn.GetAllUserInfoInbioDoors(getFingerPrints, doorsInBio);
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("getFingerPrints: " + getFingerPrints + "; getFace: " + getFaces);
                            dt = tmpDevConn.GetAllUserInfo(getFingerPrints, getFaces, getPalm);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("error GetUsersOnDevice: ", e);
            }

            return dt;
        }

        /// <summary>
        /// Returns false when the id is unknown or the device is disconnected, true when the device
        /// holds no users, and otherwise the AND of every schedule write. Device users that match
        /// no employee are skipped and do not affect the result.
        /// </summary>
        public bool ChangeDeviceTimezone(String deviceID, String timezone)
        {
            string finalTimezone = timezone;

            //Load All Enrolles from device
            // - Set TZ on users with no TZ to finalTimezone
            // - does not change user with other TZs
            Employees emp = new Employees();

            bool ok = true;

            if (!_deviceList.ContainsKey(deviceID)) return false;

            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];

            if (!tmpDevConn.Connected) return false;

            // Only the user list is needed here, so no fingerprints, faces or palms are read.
            DataTable dt = tmpDevConn.GetAllUserInfo(false, false, false);

            if (dt == null || dt.Rows.Count < 1) return true;

            foreach (DataRow row in dt.Rows)
            {
                int enrollNumber = Convert.ToInt32(row["dwEnrollNumber"]);

                //Search The employee in DB
                DataTable dtEmployee = emp.GetEmployeeFromNumber(enrollNumber, false);

                if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                {
                    string idEmployee = dtEmployee.Rows[0]["idEmployees"].ToString();
                    string employeeTimezone = finalTimezone;

                    // "0" and "-1" mean the employee's own time zone from the database is used; if
                    // that lookup returns no rows, the sentinel is passed on unchanged.
                    if (employeeTimezone == "0" || employeeTimezone == "-1")
                    {
                        //get employee TimeZone, instead
                        DataTable timezones = emp.DB_GetEmployeeTimeZone(idEmployee);

                        if (timezones != null && timezones.Rows.Count > 0)
                        {
                            if (timezones.Rows[0]["idTimezones"] == null || timezones.Rows[0]["idTimezones"].ToString().Equals(""))
                            {
                                employeeTimezone = dtEmployee.Rows[0]["idEmployees"].ToString();
                            }
                            else
                            {
                                employeeTimezone = timezones.Rows[0]["idTimezones"].ToString();
                            }
                        }
                    }

                    //Set Sets the ACCESS TZ (also sets USERAUTHORIZE if ACCESS_TZ is the same as USERAUTHORIZE
                    ok = SetUserScheduleInDevice(employeeTimezone, idEmployee, deviceID) && ok;
                }
            }

            return ok;
        }
        /// <summary>
        /// Applies only to a connected ZkInbio device; value is passed to the device without
        /// parsing. The two methods below use the same guards.
        /// </summary>
        public bool ChangeInbioDeviceParameters(String deviceID, String value)
        {
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
            if (dev.DeviceType != DeviceConnection.DevicesType.ZkInbio)
                return false;
            
            if (dev.Connected)
            {
                return dev.setInbioParameters(value);
            }
            return false;
        }
        /// <summary>
        /// Returns false for an unknown id, a non-ZkInbio device or a disconnected one; otherwise
        /// it returns the device's result.
        /// </summary>
        public bool AddInbioDeviceEvents(String deviceID, String value)
        {
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
            if (dev.DeviceType != DeviceConnection.DevicesType.ZkInbio)
                return false;

            if (dev.Connected)
            {
                return dev.setInbioEvents(value);
            }
            return false;
        }
        /// <summary>
        /// Same guards as AddInbioDeviceEvents; the result comes from the device's delete call.
        /// </summary>
        public bool DeleteInbioDeviceEvents(String deviceID, String value)
        {
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection dev = (DeviceConnection)_deviceList[deviceID];
            if (dev.DeviceType != DeviceConnection.DevicesType.ZkInbio)
                return false;

            if (dev.Connected)
            {
                return dev.deleteInbioEvents(value);
            }
            return false;
        }

        /// <summary>
        /// The device is disabled while administrators are cleared and re-enabled afterward, even
        /// when the clear throws, because the exception is caught before EnableDevice(true).
        /// </summary>
        public bool DeleteAdmin(String deviceID)
        {
            bool ret = false;
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            if (tmpDevConn.Connected)
            {
                tmpDevConn.EnableDevice(false);

                try
                {
                    if (tmpDevConn.ClearAdministrators())
                    {
                        ret = true;
                    }
                }
                catch (Exception e)
                {
                    _acTrack.AccessLogger.Error("error DeleteUsers: " + e.Message, e);
                }
                tmpDevConn.EnableDevice(true);
                return ret;
            }
            return false;
        }
        /// <summary>
        /// Deletes the enroll data on the device, then removes the matching visitor or employee
        /// link from the database. The device is disabled during the work and re-enabled even after
        /// an exception.
        /// </summary>
        public bool DeleteUsers(String deviceID, int number)
        {
            bool ret = false;
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            if (tmpDevConn.Connected)
            {
                tmpDevConn.EnableDevice(false);

                try
                {
                    if (tmpDevConn.DeleteEnrollData(number, 12))
                    {
                        ret = true;
                        Visitors v=new Visitors();
                        Devices d = new Devices();
                        // A number registered as a visitor is handled as a visitor; any other
                        // number is looked up as an employee, and "-1" from either lookup means no
                        // match, so no link is removed.
                        if (v.IsVisitor(number))
                        {
                            string idv = v.GetIdVisitor(number);
                            if (idv != "-1")
                            {
                                if (d.IsVisitorAlreadyInDevice(tmpDevConn.IdDevice, idv))
                                {
                                    // The argument order differs between this call and
                                    // DelUserInDevice below: here the visitor id comes first.
                                    d.DelVisitorInDevice(idv, tmpDevConn.IdDevice);
                                }
                            }
                        }
                        else
                        {
                            //Atualiza BD
                            Employees em = new Employees();
                            string ide = em.GetIdEmployee(number);
                            if (ide != "-1")
                            {
                                if (d.IsUserAlreadyInDevice(tmpDevConn.IdDevice, ide))
                                {
                                    d.DelUserInDevice(tmpDevConn.IdDevice, ide);
                                }
                            }
                        }

                        // Refreshes only after a successful delete.
                        tmpDevConn.RefreshData();

                    }
                }
                catch (Exception e)
                {
                    _acTrack.AccessLogger.Error("error DeleteUsers: " + e.Message, e);
                }
                tmpDevConn.EnableDevice(true);
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Returns null for an unknown id, a disconnected device or an exception; otherwise it
        /// returns the bytes from the device's enroll call.
        /// </summary>
        public Byte[] StartEnroll(String deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID)) return null;
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (tmpDevConn.Connected)
                {
                    return tmpDevConn.StartEnrollWithReturn(-1, -1);
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + e.Message, e);
            }
            return null;
        }

        /// <summary>
        /// Returns null for an unknown id but an empty string for a disconnected device or an
        /// exception, so callers must handle both.
        /// </summary>
        public String ReadCard(String deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID)) return null;
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (tmpDevConn.Connected)
                {
                    return tmpDevConn.ReadCardWithReturn();
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + e.Message, e);
            }
            return "";
        }

        /// <summary>
        /// Every failure path, including an unknown id, returns an empty string.
        /// </summary>
        public String ReadSystemInfo(String deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID)) return "";
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (tmpDevConn.Connected)
                {
                    return tmpDevConn.ReadSystemInfo();
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + e.Message, e);
            }
            return "";
        }

        /// <summary>
        /// Same contract as ReadSystemInfo: the device's config text, or an empty string on any
        /// failure.
        /// </summary>
        public String ReadConfig(String deviceID)
        {
            if (!_deviceList.ContainsKey(deviceID)) return "";
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            try
            {
                if (tmpDevConn.Connected)
                {
                    return tmpDevConn.ReadConfig();
                }
            }
            catch (Exception e)
            {
                _acTrack.AccessLogger.Error("error StartEnroll: " + e.Message, e);
            }
            return "";
        }

        /// <summary>
        /// parameters must be semicolon-separated with at least eight fields in this order: three
        /// booleans, display time, IP or name, timeout, port and device name, for example
        /// "true;false;false;30;terminal1;5;5005;Hall". Extra fields are ignored.
        /// </summary>
        public bool SetSystemInfo(String deviceID, String parameters)
        {
            if (!_deviceList.ContainsKey(deviceID)) return false;
            DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
            if (tmpDevConn.Connected)
            {
                String[] strParameters;
                bool getfpTemps, getFaces, getPalm;
                string dispTime, ipName, connectTimeout, port, deviceName;

                try
                {
                    strParameters = parameters.Split(';');

                    // With seven fields or fewer the method returns false; a non-boolean in the
                    // first three fields throws a FormatException, which is logged and also ends
                    // with false.
                    if(strParameters.Length > 7)
                    {
                        getfpTemps = Convert.ToBoolean(strParameters[0]);
                        getFaces = Convert.ToBoolean(strParameters[1]);
                        getPalm = Convert.ToBoolean(strParameters[2]);
                        dispTime = strParameters[3];
                        ipName = strParameters[4];
                        connectTimeout = strParameters[5];
                        port = strParameters[6];
                        deviceName = strParameters[7];
                        
                        return tmpDevConn.SetConfigurations(getfpTemps, getFaces, getPalm, dispTime,
                            ipName, connectTimeout, port, deviceName);
                    }
                }
                catch (Exception e)
                {
                    _acTrack.AccessLogger.Error("error SetSystemInfo: " + e.Message, e);
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// An id missing from the list returns true and is not logged. In Suprema mode 1 the state
        /// comes from the Suprema server checked by IP, and is false when that server object is
        /// null.
        /// </summary>
        public bool IsDeviceConnected(String deviceID)
        {
            bool connected = false;
            if (_deviceList.ContainsKey(deviceID))
            {

                DeviceConnection tmpDevConn = (DeviceConnection)_deviceList[deviceID];
                if (tmpDevConn.SupremaMode == 1)
                {

                    if (tmpDevConn._supremaServer != null)
                    {
                        connected = tmpDevConn._supremaServer.checkConnect(tmpDevConn.Ip);
                    }
                }
                else
                {
                    connected = tmpDevConn.Connected;
                }
            }
            else
            {

                return true;
            }
            _acTrack.AccessLogger.Debug(deviceID + " -> " + connected);
            Console.WriteLine("{0} -> {1}", deviceID, connected);

            return connected;
        }

        /// <summary>
        /// Writes one access-granted exit movement, marked "Movimento reset", for each employee the
        /// query returns, all with the same timestamp. It always returns true; any exception from
        /// the database calls reaches the caller.
        /// </summary>
        public bool ResetAntiPassBack()
        {
            Employees em = new Employees();
            DataTable dt = em.GetAllEmployees("4a4ba34f-3395-4544-843c-db227dd9c1fb");

            // One Doors instance, never loaded, is shared by every movement created below.
            EmployeeMoviments movemp = null;
            DateTime dateTimeNow = DateTime.Now;
            Doors d = new Doors();

            foreach (DataRow row in dt.Rows)
            {
                String idp = row["id"].ToString();
                movemp = new EmployeeMoviments(
                      idp, dateTimeNow.Day, dateTimeNow.Month, dateTimeNow.Year, dateTimeNow,
                      AccessLogic.Parameters.oidMovimentsTypeAccessGranted,
                      "1b427d1e-48e0-43b4-b960-30020af78eaa",
                      String.Empty, false, "Movimento reset", d,
                      AccessLogic.Parameters.oidMovimentsDirectionExit,
                      -1, false, true, -1, "-1");

                movemp.AddMoveDB();
            }
            return true;
        }

        public void importerInBioSchedule()
        {
            Devices d = new Devices();
            DataTable dt = d.GetAllEnableDevices();
            
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (dt.Rows[i]["type"].ToString() == DeviceConnection.oidDevicesTypeZKInbio)
                {
                    String idDev = dt.Rows[i]["idDevices"].ToString();
                    if (_deviceList.ContainsKey(idDev))
                    {
                        DeviceConnection dev = (DeviceConnection)_deviceList[idDev];
                        Devices dds = new Devices();
                        Employees emp = new Employees();
                        if (dev.DeviceType == DeviceConnection.DevicesType.ZkInbio)
                        {
                            DataTable dtusr = dds.GetUsersInDevice(idDev);
                            if (dtusr == null)
                            {
                                return;
                            }
                            DataTable dtvis = dds.GetVisitorsInDevice(idDev);
                            if (dtvis == null)
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only for a connected ZkInbio device: takes the first time zone scheduled for the
        /// employee on this device at the current time and sends its number with doorsInBio. A
        /// doorsInBio of 0 or -1, or an empty schedule, sends nothing, and exceptions are only
        /// logged.
        /// </summary>
        public void ScheduleToInBio(DeviceConnection dev, String idEmployee, Int32 enrollNumber, Int32 doorsInBio)
        {
            try
            {

                if (dev.DeviceType == DeviceConnection.DevicesType.ZkInbio && dev.Connected)
                {
                    AccessTimeZone atz = new AccessTimeZone();
                    Schedules sch = new Schedules();
                    DataTable dt = sch.GetTimeZonesEmployeesSchedulesFromEmployeeAndDeviceAndDate(idEmployee, DateTime.Now, dev.IdDevice);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string idTimeZones = dt.Rows[0]["idTimeZones"].ToString();
                        // The schedule lookup has already run by this point; the door check only
                        // decides whether anything is sent.
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            atz.LoadAccessTimeZone(idTimeZones);
                            dev.SetUserAuthorize(enrollNumber.ToString(), atz.NumberTimeZones.ToString(), doorsInBio);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("ScheduleToInBio " + ex);
            }
        }
        /// <summary>
        /// Same flow as ScheduleToInBio, using the visitor schedule query, which takes the device
        /// id before the date.
        /// </summary>
        public void ScheduleToInBioVisitor(DeviceConnection dev, String idVisitor, Int32 enrollNumber, Int32 doorsInBio)
        {
            try
            {
                if (dev.DeviceType == DeviceConnection.DevicesType.ZkInbio && dev.Connected)
                {

                    AccessTimeZone atz = new AccessTimeZone();
                    Schedules sch = new Schedules();
                    DataTable dt = sch.GetTimeZonesVisitorsSchedulesDate(idVisitor, dev.IdDevice, DateTime.Now);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        string idTimeZones = dt.Rows[0]["idTimeZones"].ToString();
                        if (doorsInBio != -1 && doorsInBio != 0)
                        {
                            atz.LoadAccessTimeZone(idTimeZones);
                            dev.SetUserAuthorize(enrollNumber.ToString(), atz.NumberTimeZones.ToString(), doorsInBio);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("ScheduleToInBio " + ex);
            }
        }
        #endregion Public Methods

        #region Private Methods

        //Envia a mensagem a todos os clientes TCP
        void broadcastTCPMessage(List<byte> message)
        {
            // Without a TCP manager the message is dropped silently.
            if (TCP_Manager != null)
            {
                TCP_Manager.BroadcastMessage(message);
            }
        }

        //Picagem em tempo real de um terminal: regista o movimento do visitante ou do funcionário
        static void device_OnAttTransaction(DeviceConnection device, int enrollNumber, DateTime date, int verifyMethod, int doorNumber, int eventType, string workCode, string cardNumber)
        {
            // Every subscribed device raises into this one static handler, which always works
            // through the last constructed manager.
            DeviceManager manager = _punchesManager;
            try
            {
                Doors door = new Doors();
                // The door is resolved from the device id and door number before it is known
                // whether the punch belongs to a visitor or an employee.
                door.LoadDoor(device.IdDevice, doorNumber);

                Visitors visitors = new Visitors();
                // A visitor match is tried first; any other enroll number is registered as an
                // employee. Only visitors receive cardNumber, and only employees receive eventType
                // and workCode.
                if (visitors.IsVisitor(enrollNumber))
                {
                    manager.RegisterVisitorMoviment(visitors, date, enrollNumber, device.IdDevice, door, verifyMethod, cardNumber, doorNumber);
                }
                else
                {
                    manager.RegisterEmployeeMoviment(new Employees(), enrollNumber, date, device.IdDevice, door, verifyMethod, doorNumber, eventType, workCode);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here and not rethrown to the device connection that raised the
                // event.
                manager._acTrack.AccessLogger.Error("Error registering the punch of " + enrollNumber + " in device " + device.IdDevice, ex);
            }
        }

        private static string EscapeSqlValue(object value)
        {
            // Doubles each single quote so that a value cannot end the SQL string literal it is
            // placed in; Convert.ToString turns null into an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        #endregion Private Methods
    }
}
