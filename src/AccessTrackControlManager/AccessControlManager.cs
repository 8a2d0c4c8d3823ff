/*
 * Coordinates a TCP message server and a device manager for access-control terminals, and runs
 * scheduled and on-demand maintenance against them. The constructor builds both managers and links
 * them to each other. A one-minute timer then drives clock sync, anti-passback reset and device
 * reconnection at fixed wall-clock times. Public methods rebuild either manager while keeping the
 * two references linked, push employee and visitor access changes from database queues to
 * terminals, and bulk-load employees onto supported terminal types. Several methods log failures
 * through the AccessTrack logger instead of rethrowing, while the rebuild, bulk-load and
 * delegating methods let exceptions reach the caller.
 */
using System;
using System.Data;
using System.Windows.Forms;
using AccessLogic.AccessEntities;
using AccessLogic.AccessCore;
using DeviceConnections;

namespace AccessTrackControlManager
{
    /// <summary>
    /// Derives from Form and passes itself to TCP_MessagesManager; the Windows Forms timer it owns
    /// raises Tick on the thread running this form's message loop.
    /// </summary>
    public class AccessControlManager : Form
    {
        #region Var
        /// <summary>
        /// _tcpManager and _deviceManager hold references to each other, so every method that
        /// replaces one of them must reassign both links.
        /// </summary>
        TCP_MessagesManager _tcpManager;
        DeviceManager _deviceManager;
        /// <summary>
        /// Kept so ReconnectTCPServer can recreate the server on the same port.
        /// </summary>
        int _tcpPort;

        /// <summary>
        /// Shared context passed to each new DeviceManager; its Param supplies the scheduling
        /// options, and its AccessLogger receives all log output from this class.
        /// </summary>
        AccessLogic.AccessTrack _acTrack = null;

        private System.Windows.Forms.Timer taskTimer = null;

        #endregion

        #region method

        public AccessControlManager(int tcpPort, AccessLogic.AccessTrack acTrackRef)
        {
            _acTrack = acTrackRef;

            _tcpPort = tcpPort;

            // MainOperation runs before the timer is enabled, so both managers exist by the first
            // tick.
            MainOperation();

            taskTimer = new Timer();
            // The tick fires every 60 seconds. The checks in the tick compare only hour and
            // minute, so they rely on roughly one tick per minute to act once within a matching
            // minute.
            taskTimer.Interval = 60000;
            taskTimer.Tick += new EventHandler(taskTimer_Tick);
            taskTimer.Enabled = true;
        }

        /// <summary>
        /// Three independent time checks run in order inside one try; an exception in any of them
        /// ends this tick, and the remaining checks wait for the next one.
        /// </summary>
        void taskTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // At 04:44, sends a clock sync to every device in DeviceList, whether enabled or
                // not.
                if (DateTime.Now.Hour == 4 && DateTime.Now.Minute == 44)
                {
                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        _deviceManager.SetDeviceTime(deviceKey);
                    }
                }
                // Runs only when the anti-passback reset option is set. AntiPassbackTime is parsed
                // on every tick and only its hour and minute are compared, so a stored value of
                // 23:30 triggers a reset at 23:30 each day.
                if (_acTrack.Param.IsAntiPassbackReset)
                {
                    DateTime timeToReset = Convert.ToDateTime(_acTrack.Param.AntiPassbackTime);
                    if (DateTime.Now.Hour == timeToReset.Hour && DateTime.Now.Minute == timeToReset.Minute)
                    {
                        _deviceManager.ResetAntiPassBack();
                    }
                }

                // Hour % 3 == 0 selects hours 0, 3, 6, 9, 12, 15, 18 and 21. At minute 15 of those
                // hours, each enabled but disconnected device gets a ConnectEthernet attempt.
                if (DateTime.Now.Hour % 3 == 0 && DateTime.Now.Minute == 15)
                {
                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[deviceKey];
                        if (dc.Enable)
                        {
                            if (!dc.Connected)
                            {
                                dc.ConnectEthernet();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message and the exception; the timer keeps running.
                _acTrack.AccessLogger.Error("taskTimer_Tick: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the TCP manager first, handing it this form, then the device manager with the
        /// shared AccessTrack, and links each manager to the other.
        /// </summary>
        void MainOperation()
        {
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _deviceManager = new DeviceManager(_acTrack);

            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Stops the current server before creating its replacement on the same port, then re-links
        /// both directions so the existing device manager refers to the new server.
        /// </summary>
        public void ReconnectTCPServer()
        {
            _tcpManager.StopTCPServer();
            _tcpManager = new TCP_MessagesManager(_tcpPort, this);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Disconnects every device through the old manager before replacing it; the TCP manager
        /// keeps running and is re-linked to the new DeviceManager.
        /// </summary>
        public void ReconnectDevices()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Same rebuild as ReconnectDevices, but it drops the old reference and forces a garbage
        /// collection before constructing the new DeviceManager.
        /// </summary>
        public void destroyAndBuild()
        {
            _deviceManager.DisconnectAllDevices();
            _deviceManager = null;
            GC.Collect();
            _deviceManager = new DeviceManager(_acTrack);
            _tcpManager.DeviceManager = _deviceManager;
            _deviceManager.TCP_Manager = _tcpManager;
        }

        /// <summary>
        /// Drains three database queues in order: employees to delete, employees to reactivate,
        /// then the card and zone requests in UsersToProcess. A single try covers all three, so an
        /// exception skips the remaining rows and any later queue until the next call.
        /// </summary>
        public void DeleteUsersFromDevices()
        {
            try
            {
                //Processa os funcionários a desativar
                Employees employees = new Employees();
                DataTable dtToDelete = employees.GetEmployeesToDelete();

                for (int i = 0; i < dtToDelete.Rows.Count; i++)
                {
                    // Each queue entry is removed with DeleteEmployeesToDelete before the devices
                    // are updated, so a false result from DeleteUsers is only logged and the entry
                    // is not revisited by this method.
                    int emplNumber = Convert.ToInt32(dtToDelete.Rows[i]["number"]);
                    _acTrack.AccessLogger.Debug("Delete user from device: " + emplNumber);
                    employees.DeleteEmployeesToDelete(emplNumber.ToString());

                    // Deletion goes to every enabled device in DeviceList, not to the devices of a
                    // particular zone.
                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[deviceKey];
                        if (dc.Enable)
                        {
                            bool result = _deviceManager.DeleteUsers(deviceKey, emplNumber);
                            _acTrack.AccessLogger.Debug(string.Format("Result of delete number {0} From device {1}: {2}", emplNumber, dc.Name, result));
                        }
                    }
                }

                //Processa os funcionários a reativar
                DataTable dtActive = employees.GetEmployeesToReactivate();

                for (int i = 0; i < dtActive.Rows.Count; i++)
                {
                    int emplNumber = Convert.ToInt32(dtActive.Rows[i]["number"]);
                    _acTrack.AccessLogger.Debug("Reactivate user in device: " + emplNumber);
                    employees.DeleteEmployeesToReactivate(emplNumber.ToString());

                    foreach (string deviceKey in _deviceManager.DeviceList.Keys)
                    {
                        DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[deviceKey];
                        if (dc.Enable)
                        {
                            // Reactivation uses the same fixed SetUserDevice arguments as card
                            // activation further down, and the returned flag is only logged.
                            bool result = _deviceManager.SetUserDevice(deviceKey, emplNumber, true, true, true, false, true, 0, 15);
                            _acTrack.AccessLogger.Debug(string.Format("Result of reactivate number {0} From device {1}: {2}", emplNumber, dc.Name, result));
                        }
                    }
                }

                //Processa os registos dos utilizadores a processar
                DataTable dtUsersProcess = employees.GetUsersToProcess();

                // Each outcome branch calls DeleteUsersToProcess with a text describing that
                // outcome, so a row is consumed whether or not a zone, device or user was found.
                for (int i = 0; i < dtUsersProcess.Rows.Count; i++)
                {
                    string idUsersToProcess = dtUsersProcess.Rows[i]["idUsersToProcess"].ToString();
                    string card = dtUsersProcess.Rows[i]["card"].ToString();
                    string code = dtUsersProcess.Rows[i]["code"].ToString();
                    // An activeOrDisable value of 0 means add or activate on the zone's devices;
                    // any other value removes the user from them.
                    int activeOrDisable = Convert.ToInt32(dtUsersProcess.Rows[i]["activeOrDisable"]);
                    _acTrack.AccessLogger.Debug(string.Format("UsersToProcess card: {0}, code: {1}, activeOrDisable: {2} ", card, code, activeOrDisable));

                    //Verifica se a zona de acesso existe
                    Zones zones = new Zones();
                    DataTable dtZone = zones.getAccessZonesByCode(code);
                    // When several zones match the code, only the first row's idAccessZones is
                    // used to fetch devices.
                    if (dtZone != null && dtZone.Rows.Count > 0)
                    {
                        _acTrack.AccessLogger.Debug("Found access zone");
                        //Procura os terminais da zona de acesso
                        DataTable dtZoneDevices = zones.GetAllAccessZonesDevices(dtZone.Rows[0]["idAccessZones"].ToString());
                        if (dtZoneDevices != null && dtZoneDevices.Rows.Count > 0)
                        {
                            //Verifica utilizador por cartão funcionário
                            DataTable dtEmp = employees.GetEmployeeByRfidCardNumber(card, false);
                            // A card is tried as an employee card first, and the visitor lookup
                            // runs only when no employee has it, so a card present in both tables
                            // is treated as an employee.
                            if (dtEmp != null && dtEmp.Rows.Count > 0)
                            {
                                _acTrack.AccessLogger.Debug("Found employee with card");
                                // The queue row is deleted before any device is touched, so device
                                // results below do not affect it.
                                employees.DeleteUsersToProcess(idUsersToProcess, "Processado como funcionário!");
                                foreach (DataRow drDevice in dtZoneDevices.Rows)
                                {
                                    // Only devices linked to the zone are visited; each is fetched
                                    // from DeviceList by its idDevices value, and disabled ones
                                    // are skipped.
                                    DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[drDevice["idDevices"].ToString()];
                                    if (dc.Enable)
                                    {
                                        if (activeOrDisable == 0)
                                        {
                                            _acTrack.AccessLogger.Debug(string.Format("Active employee number {0} in {1}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dc.Name));
                                            // Only the first employee row returned for the card is
                                            // used for the number.
                                            bool result = _deviceManager.SetUserDevice(drDevice["idDevices"].ToString(), Convert.ToInt32(dtEmp.Rows[0]["number"]), true, true, true, false, true, 0, 15);
                                            _acTrack.AccessLogger.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dc.Name, result));
                                        }
                                        else
                                        {
                                            _acTrack.AccessLogger.Debug(string.Format("Disable employee number {0} in {1}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dc.Name));
                                            bool result = _deviceManager.DeleteUsers(drDevice["idDevices"].ToString(), Convert.ToInt32(dtEmp.Rows[0]["number"]));
                                            _acTrack.AccessLogger.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtEmp.Rows[0]["number"]), dc.Name, result));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                _acTrack.AccessLogger.Debug("Employee not found");
                                //Verifica utilizador por cartão visitante
                                Visitors visitors = new Visitors();
                                // Visitors are activated with SetVisitorDevice but removed with
                                // the same DeleteUsers call used for employees, keyed by the
                                // visitor number.
                                DataTable dtVisitor = visitors.GetVisitorByRfidCardNumber(card, false);
                                if (dtVisitor != null && dtVisitor.Rows.Count > 0)
                                {
                                    _acTrack.AccessLogger.Debug("Found visitor with card");
                                    employees.DeleteUsersToProcess(idUsersToProcess, "Processado como visitante!");
                                    foreach (DataRow drDevice in dtZoneDevices.Rows)
                                    {
                                        DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[drDevice["idDevices"].ToString()];
                                        if (dc.Enable)
                                        {
                                            if (activeOrDisable == 0)
                                            {
                                                bool result = _deviceManager.SetVisitorDevice(drDevice["idDevices"].ToString(), Convert.ToInt32(dtVisitor.Rows[0]["number"]), true, true, true, false, true, 0, 15);
                                                _acTrack.AccessLogger.Debug(string.Format("Result of activate number {0} From device {1}: {2}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), dc.Name, result));
                                            }
                                            else
                                            {
                                                _acTrack.AccessLogger.Debug(string.Format("Disable visitor number {0} in {1}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), dc.Name));
                                                bool result = _deviceManager.DeleteUsers(drDevice["idDevices"].ToString(), Convert.ToInt32(dtVisitor.Rows[0]["number"]));
                                                _acTrack.AccessLogger.Debug(string.Format("Result of disable number {0} From device {1}: {2}", Convert.ToInt32(dtVisitor.Rows[0]["number"]), dc.Name, result));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    _acTrack.AccessLogger.Debug("Visitor not found");
                                    employees.DeleteUsersToProcess(idUsersToProcess, "Não foi encontrado utilizador com o respetivo cartão!");
                                }
                            }
                        }
                        else
                        {
                            _acTrack.AccessLogger.Debug("Access zone has no devices");
                            employees.DeleteUsersToProcess(idUsersToProcess, "A zona de acesso não tem terminais associados!");
                        }
                    }
                    else
                    {
                        _acTrack.AccessLogger.Debug("Access zone not found");
                        employees.DeleteUsersToProcess(idUsersToProcess, "Não foi encontrada a zona de acesso com o respetivo código!");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the full exception text, including the stack trace, in one message.
                _acTrack.AccessLogger.Error("DeleteUsersFromDevices " + ex);
            }
        }

        public void inBioSchedule()
        {
            try
            {
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("inBioSchedule " + ex);
            }
        }

        /// <summary>
        /// Pushes every employee's access state to each enabled terminal of the listed types,
        /// connecting first when needed. Unlike most maintenance methods here, it has no try/catch,
        /// so exceptions reach the caller.
        /// </summary>
        public void SupremaSchedule()
        {
            foreach (string deviceKey in _deviceManager.DeviceList.Keys)
            {
                DeviceConnection dc = (DeviceConnection)_deviceManager.DeviceList[deviceKey];
                // Only these device types are handled; devices of any other type are skipped even
                // when enabled.
                if (dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_SUPREMA_biostar2
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_SUPREMA_biostar2lite
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO160
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO260
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO460
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIOW2
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_SUPREMA_well2
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO_F7
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO_F6H
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO_F6I
                    || dc.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.DEVICE_inBIO_F7_TA
                    )
                {
                    if (dc.Enable)
                    {
                        if (!dc.Connected)
                        {
                            dc.ConnectEthernet();
                        }
                        // Connected is checked again after ConnectEthernet, so a failed attempt
                        // skips the device instead of sending to it.
                        if (dc.Connected)
                        {
                            string device_id = dc.IdDevice;

                            #region Gestão de funcionários (Inserção, Alteração e Exclusão)
                            // The entity objects are created per device, so the employee and
                            // schedule queries run again for each terminal.
                            Employees employees = new Employees();
                            Schedules schedules = new Schedules();

                            //buscando todos os usuários
                            DataTable dtEmployees = employees.GetEmployeesDetailAccess("");
                            if (dtEmployees != null)
                            {
                                for (int i = 0; i < dtEmployees.Rows.Count; i++)
                                {
                                    string idEmployee = dtEmployees.Rows[i]["idEmployees"].ToString();
                                    int number = Convert.ToInt32(dtEmployees.Rows[i]["number"]);
                                    // The password, card and fingerPrint columns are read as
                                    // booleans that enable each credential type. Face is always
                                    // sent disabled, and doorsInBio is always sent as 0.
                                    bool enablePass = Convert.ToBoolean(dtEmployees.Rows[i]["password"]);
                                    bool enableCard = Convert.ToBoolean(dtEmployees.Rows[i]["card"]);
                                    bool enablePrint = Convert.ToBoolean(dtEmployees.Rows[i]["fingerPrint"]);
                                    bool enableFace = false;
                                    bool hasAccess = false;
                                    int privilege = Convert.ToInt32(dtEmployees.Rows[i]["privilege"]);
                                    int doorsInBio = 0;
                                    // hasAccess is true when the employee has at least one access
                                    // schedule in today's window from 00:00:00 to 23:59:59. Every
                                    // employee is sent, so one with no schedule today is written
                                    // with hasAccess false rather than removed.
                                    DataTable dtSchedules = schedules.GetAllEmployeeAccessSchedulesFromEmployeePeriode(idEmployee, new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0), new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59));
                                    if (dtSchedules != null && dtSchedules.Rows.Count > 0)
                                    {
                                        hasAccess = true;
                                    }
                                    _deviceManager.SetUserDevice(device_id, number, enablePass, enableCard, enablePrint, enableFace, hasAccess, privilege, doorsInBio);
                                }
                            }
                            #endregion
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to the TCP manager, which holds the device release logic.
        /// </summary>
        public void ReleaseAllDevices()
        {
            _tcpManager.ReleaseAllDevices();
        }

        /// <summary>
        /// Filters device log rows down to those not yet stored. Each row's enroll number is mapped
        /// to an employee, and the row is kept only when that employee exists, its id is not "-1",
        /// and no movement exists for that employee at the logged date. A null input returns an
        /// empty table with the BuildDtNewMovs schema.
        /// </summary>
        private DataTable GetNewMovsOnly(DataTable allMovs)
        {
            Employees employees = new Employees();
            Moviments moviments = new Moviments();

            DataTable dtNewMovs = BuildDtNewMovs();

            //antes de usar estes dados,
            //vou viajar nos movimentos a ver se tal já existe na BD, se não existir adiciono ao dtNewMovs
            if (allMovs == null)
            {
                return dtNewMovs;
            }

            for (int logIndex = 0; logIndex < allMovs.Rows.Count; logIndex++)
            {
                DataRow drDeviceLog = allMovs.Rows[logIndex];
                DataRow drEmpl = null;
                int emplNumber = Convert.ToInt32(drDeviceLog["dwEnrollNumber"]);
                if (_acTrack.Param.LanvotixConverter)//em alguns clientes, o nº aparece no equipamento reduzido 1 unidade
                {
                    // When LanvotixConverter is set, the device number is converted before lookup,
                    // and the converted number is what goes into the output row.
                    emplNumber = CommonMethods.ConvertDeviceToLanvotixNumber(emplNumber);
                }

                DataTable dtEmployee = employees.GetEmployeeFromNumber(emplNumber, false);
                if (dtEmployee != null && dtEmployee.Rows.Count > 0)
                {
                    drEmpl = dtEmployee.Rows[0];
                    if (drEmpl != null)
                    {
                        string idEmployee = drEmpl["idEmployees"].ToString();
                        if (idEmployee != "-1")
                        {
                            //Validar se não existe já este movimento na base de dados
                            DateTime dtMov = Convert.ToDateTime(drDeviceLog["dwDate"]);
                            DataTable dtMove = moviments.GetMovimentByEmployeeAndDate(idEmployee, dtMov);
                            if (dtMove.Rows.Count == 0)
                            {
                                string name = drEmpl["name"].ToString();

                                // Values are added by position and must follow the column order of
                                // BuildDtNewMovs. A failed add is logged, and the loop continues
                                // with the next log row.
                                try
                                {
                                    //Novo movimento
                                    dtNewMovs.Rows.Add(emplNumber, drDeviceLog["dwVerifyMode"], drDeviceLog["dwInOUTMode"],
                                        drDeviceLog["dwWorkCode"], dtMov, idEmployee, name);
                                }
                                catch (Exception ex)
                                {
                                    _acTrack.AccessLogger.Error("Error on sync DeviceLogsSynchronize!", ex);
                                }
                            }
                        }
                    }
                }
            }
            return dtNewMovs;
        }

        /// <summary>
        /// Creates the seven-column schema that GetNewMovsOnly fills; column order matters because
        /// rows are added by position.
        /// </summary>
        private DataTable BuildDtNewMovs()
        {
            var dt = new DataTable();
            dt.Columns.Clear();
            dt.Columns.Add("dwEnrollNumber", typeof(Int32));
            dt.Columns.Add("dwVerifyMode", typeof(Int32));
            dt.Columns.Add("dwInOUTMode", typeof(Int32));
            dt.Columns.Add("dwWorkCode", typeof(String));
            dt.Columns.Add("dwDate", typeof(DateTime));
            dt.Columns.Add("idEmployee", typeof(String));
            dt.Columns.Add("nameEmployee", typeof(String));
            return dt;
        }

        /// <summary>
        /// Delegates to POS.SyncUsers with no local error handling.
        /// </summary>
        public  void SyncPOSUsers()
        {
            var pos = new POS();
            pos.SyncUsers();
        }

        /// <summary>
        /// Removes visitor print tickets through Visitors; failures are logged, not rethrown.
        /// </summary>
        public void CleanDailyVisitorsTickets()
        {
            try
            {
                Visitors visitors = new Visitors();
                visitors.DeleteVisitorsPrintTickets();
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("CleanDailyVisitorsTickets " + ex);
            }
        }

        /// <summary>
        /// For each enabled access zone, asks the device manager to check its capacity, passing an
        /// empty string as the first argument. An exception on one zone ends the loop for the
        /// remaining zones.
        /// </summary>
        public  void CheckAccessZoneCapacity()
        {
            try
            {
                Zones zones = new Zones();
                DataTable dtAzs = zones.GetAllAccessZonesEnabled();
                if (dtAzs != null && dtAzs.Rows.Count > 0)
                {
                    for (int i = 0; i < dtAzs.Rows.Count; i++)
                    {
                        _deviceManager.CheckAccessZoneCapacity("", dtAzs.Rows[i]["idAccessZones"].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _acTrack.AccessLogger.Error("CheckAccessZoneCapacity " + ex);
            }
        }
        #endregion
    }
}
