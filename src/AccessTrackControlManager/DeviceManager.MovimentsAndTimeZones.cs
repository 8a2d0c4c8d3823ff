/*
 * Records employee and visitor access movements and drives the connected terminals: connecting,
 * disconnecting, setting clocks and access periods, clearing logs, opening relays and pushing time
 * zones and user records. The two Register methods load the person by enrollment number, choose a
 * granted or denied movement type and a reason from the door's MovimentType (and, for "-1" doors,
 * from the device schedule), then write a log row and a movement row. Device methods look devices
 * up by id in _deviceList or _acTrack.Devs.AllDevices. Setters and grants act only on connected
 * devices and otherwise log an error or skip. Schedule and user pushes disable the device, write,
 * then re-enable it, and ten device types get InitSDK first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using AccessLogic.AccessCore;
using AccessLogic.AccessEntities;
using DeviceConnections;

namespace AccessTrackControlManager
{
	public partial class DeviceManager
	{
		#region Moviments, connection and time zones
		/// <summary>
		/// Records one visitor passage. If LoadVisitorData fails, only a movement row with the
		/// unidentified-person id and VisitorNotIdentify info is stored, and the method returns.
		/// Otherwise the outcome is chosen from the door and schedule, and both a visitor log row
		/// (including the card number) and a movement row are saved.
		/// </summary>
		private void RegisterVisitorMoviment(Visitors objVisitor, DateTime date
																				, Int32 enrollNumber, string idDevice
																				, AccessLogic.AccessDevices.Doors accessDoor, Int32 verifyMethod
																				, string cardNumber, Int32 doorID)
		{
			//Register in Moviments
			objVisitor.VisitorMovs = new VisitorMoviments();
			// The empty VisitorMoviments assigned just above is the instance
			// AddMovimentsVisitorLogs is later called on. Every branch below overwrites both of
			// these defaults.
			string movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
			string movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDoorGranted);
			////
			if (!objVisitor.LoadVisitorData(enrollNumber))
			{
				// The unknown-visitor row is stored with the granted movement type; the reason
				// text, not the type, marks it as unidentified.
				objVisitor.VisitorMovs = new VisitorMoviments(AccessLogic.Parameters.oidUnNecessaryIdentify
																						, date.Day, date.Month, date.Year, date
																						, AccessLogic.Parameters.oidMovimentsTypeAccessGranted, idDevice, string.Empty, false
																						, Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorNotIdentify), accessDoor
																						, accessDoor.DoorMovimentType, cardNumber, doorID);
				objVisitor.VisitorMovs.AddMoveDB(false);
				_acTrack.AccessLogger.Warn("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not identify: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
				return;
			}
			
			// For "-1" doors both the visitor's AllowAcess flag and the device schedule must pass.
			// For example, an allowed visitor outside the schedule is denied with
			// OutScheduleReason, while a disallowed visitor is denied with VisitorLinkDesactive at
			// any time.
			if (accessDoor.MovimentType == "-1")
			{
				AccessLogic.AccessDevices.DevicesSchedules everyTimeSchedule = new AccessLogic.AccessDevices.DevicesSchedules();
				// The schedule object is passed by ref and then read by GetStringHourInterval. The
				// appended hour interval therefore comes from whatever object this call leaves in
				// the variable.
				bool insideTime = everyTimeSchedule.IsMovementInSchedule(idDevice, date, ref everyTimeSchedule);
				if (objVisitor.AllowAcess && insideTime)
				{
					movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
					movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.ScheduleGranted) + everyTimeSchedule.GetStringHourInterval();
				}
				else
				{
					movType = AccessLogic.Parameters.oidMovimentsTypeAccessDenied;
					if (!objVisitor.AllowAcess)
					{
						movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.VisitorLinkDesactive);
					}
					else
					{
						movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.OutScheduleReason);
					}
				}
			}
			else if (accessDoor.MovimentType == AccessLogic.Parameters.oidMovimentsTypeAccessGranted)
			{
				// Doors whose MovimentType equals the granted oid pass without any schedule or
				// AllowAcess check.
				movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
				movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDoorGranted);
			}
			else
			{
				// Any other MovimentType value is a denial at door level, whatever the visitor's
				// own flags are.
				movType = AccessLogic.Parameters.oidMovimentsTypeAccessDenied;
				movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.DoorAccessReason);
			}
			// Save log
			objVisitor.VisitorMovs.AddMovimentsVisitorLogs(objVisitor.IdVisitors, date
																									, date.Day, date.Month, date.Year, verifyMethod, idDevice, accessDoor.IdDoor
																									, accessDoor.DoorMovimentType.ToString(), cardNumber);
			// Save Mov
			objVisitor.VisitorMovs = new VisitorMoviments(objVisitor.IdVisitors
																									, date.Day, date.Month, date.Year, date
																									, movType, idDevice, string.Empty, false, movInfo, accessDoor
																									, accessDoor.DoorMovimentType, cardNumber, doorID);
			// The log row was written through the empty instance created on entry. The movement
			// row is written through this new instance, which carries movType and movInfo.
			objVisitor.VisitorMovs.AddMoveDB(false);
			////
			_acTrack.AccessLogger.Info("HasVisitorsAccess : Visitors nr " + enrollNumber + " is not active: idDev " + idDevice + ", idDoor : " + accessDoor.IdDoor);
		}

		/// <summary>
		/// Works like RegisterVisitorMoviment but for employees: the outcome is based on HasAccess,
		/// and the movement rows also carry eventType and workCode. The log row has no card number.
		/// </summary>
		private void RegisterEmployeeMoviment(Employees objEmp, Int32 enrollNumber
																						, DateTime movimentDate
																						, string idDevice
																						, AccessLogic.AccessDevices.Doors accessDoor
																						, Int32 verifyMethod, Int32 doorID
																						, int eventType, string workCode)
		{
			_acTrack.AccessLogger.Debug("RegisterEmployeeMoviment");
			
			// This empty EmployeeMoviments is the instance AddMovimentsLogs is later called on,
			// because it is replaced only in the not-found branch, which returns.
			objEmp.EmpMoviments = new EmployeeMoviments();
			string movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
			string movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDoorGranted);
			//
			if (!objEmp.LoadEmployeeData(enrollNumber))
			{
				// An unknown enrollment number yields one movement row with the
				// unidentified-person id, the granted type and EmployeeNotFound info. No log row
				// is written.
				objEmp.EmpMoviments = new EmployeeMoviments(AccessLogic.Parameters.oidUnNecessaryIdentify//"2f890c23-f934-4b95-ad6d-8a7cbda52b22"
																						, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate
																						, AccessLogic.Parameters.oidMovimentsTypeAccessGranted, idDevice, string.Empty, false
																						, Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeNotFound)
																						, accessDoor, accessDoor.DoorMovimentType, doorID, false, true, eventType, workCode);
				objEmp.EmpMoviments.AddMoveDB();
				_acTrack.AccessLogger.Warn("HasEmployeeAccess : Employee nr " + enrollNumber +
																" is not identify :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
				return;
			}

			//If door is card schedule (-1 passMethod) pass over card schedule, else pass over other methodes
			if (accessDoor.MovimentType == "-1")
			{
				AccessLogic.AccessDevices.DevicesSchedules everyTimeSchedule = new AccessLogic.AccessDevices.DevicesSchedules();
				bool insideTime = everyTimeSchedule.IsMovementInSchedule(idDevice, movimentDate, ref everyTimeSchedule);
				// Granted only when both hold. For example, HasAccess true and insideTime false
				// gives denied with OutScheduleReason; HasAccess false gives EmployeeLinkDesactive
				// whatever the time.
				if (objEmp.HasAccess && insideTime)
				{
					movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
					movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.ScheduleGranted) + everyTimeSchedule.GetStringHourInterval();
					
				}
				else
				{					
					movType = AccessLogic.Parameters.oidMovimentsTypeAccessDenied;
					// In this else branch at least one of the two conditions failed, so exactly
					// one of the two reasons is always assigned.
					if (!objEmp.HasAccess)
					{
						movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.EmployeeLinkDesactive);
					}
					else 
					if (!insideTime)
					{
						movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.OutScheduleReason);
					}
				}
			}
			else if (accessDoor.MovimentType == AccessLogic.Parameters.oidMovimentsTypeAccessGranted)
			{
				// A door configured as granted passes without checking HasAccess or the schedule.
				movType = AccessLogic.Parameters.oidMovimentsTypeAccessGranted;
				movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.AccessDoorGranted);
			}
			else
			{
				// Any MovimentType other than "-1" or the granted oid is denied with
				// DoorAccessReason.
				movType = AccessLogic.Parameters.oidMovimentsTypeAccessDenied;
				movInfo = Moviments.GetMovInfoString(Moviments.MovInfoString.DoorAccessReason);
			}
			// Save log
			objEmp.EmpMoviments.AddMovimentsLogs(objEmp.IdEmployees, movimentDate, movimentDate.Day, movimentDate.Month, movimentDate.Year,
																					verifyMethod, idDevice, accessDoor.IdDoor, accessDoor.DoorMovimentType.ToString());
			// Save Mov
			objEmp.EmpMoviments = new EmployeeMoviments(objEmp.IdEmployees, movimentDate.Day, movimentDate.Month, movimentDate.Year, movimentDate,
																									movType, idDevice, string.Empty, false, movInfo, accessDoor, accessDoor.DoorMovimentType,
																									doorID, false, true, eventType, workCode);
			// The movement row goes through the new instance holding movType and movInfo. The log
			// row above used the empty instance from entry.
			objEmp.EmpMoviments.AddMoveDB();
			////
			_acTrack.AccessLogger.Info("HasEmployeeAccess : Employee nr " + enrollNumber + " is not in door of device :" + idDevice + ", idDoor : " + accessDoor.IdDoor);
		}
		
		/// <summary>
		/// Calls Disconnect on every entry of _deviceList. There is no connection check and no
		/// error handling here.
		/// </summary>
		public void DisconnectAllDevices()
		{
			foreach (DeviceConnection device in _deviceList.Values)
			{
				device.Disconnect();
			}
		}

	
		/// <summary>
		/// Connects a known device that is not yet connected and reports status to TCP clients. A
		/// missing id is logged as a warning, and a null entry as an error.
		/// </summary>
		public void ConnectDevice(string idDevice)
		{
			if ( _deviceList.ContainsKey(idDevice) )
			{
				DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
				if (device != null)
				{
					if (!device.Connected)
					{
						bool error = false;
						// Non-RS232 devices need InitSDK before ConnectEthernet. RS232 devices
						// connect over COM, and real-time reads start only after a successful COM
						// connect.
						if (device.DeviceType!=DeviceConnection.DevicesType.RS232)
						{
							device.InitSDK();
							error = !device.ConnectEthernet();
						}
						else
						{
							error = !device.ConnectCOM();
							if (!error){
								device.StartRealTimeReads();
							}
						}

						// A failed attempt broadcasts StatusDevice_SC with false. A successful new
						// connection broadcasts nothing from this method.
						if (error)
						{
							TCP_Messages.ServerToClientMessages.StatusDevice_SC statusDeviceMsg = new TCP_Messages.ServerToClientMessages.StatusDevice_SC(device.IdDevice, false);
							broadcastTCPMessage(statusDeviceMsg.GetByteListFromObject());
						}
					}
					else
					{
						// An already connected device gets a true status broadcast, so clients
						// learn the current state without a reconnect.
						TCP_Messages.ServerToClientMessages.StatusDevice_SC statusDeviceMsg = new TCP_Messages.ServerToClientMessages.StatusDevice_SC(device.IdDevice, true);
						broadcastTCPMessage(statusDeviceMsg.GetByteListFromObject());
					}
				}
				else
				{
					_acTrack.AccessLogger.Error("Device Manager - > Error Connecting Device id : " + idDevice);
				}
			}
			else
			{
				_acTrack.AccessLogger.Warn("TCP connect device -> _deviceList dont contain idDevice : " + idDevice);
			}
		}
		
		/// <summary>
		/// Forwards the three start/stop pairs to the device unchanged. A missing or disconnected
		/// device only produces an error log.
		/// </summary>
		public void SetAccessTime(string idDevice, DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
		{
			DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
			if (device != null && device.Connected)
			{
				device.SetAccessPeriodOfTime(startTime1,stopTime1,startTime2,stopTime2,startTime3,stopTime3);
			}
			else
			{
				_acTrack.AccessLogger.Error("Device Manager - > Error Setting access time for device id : " + idDevice);
			}
		}

		/// <summary>
		/// Returns false without touching the device when it is null or disconnected. Otherwise it
		/// returns the device's own SetDeviceTime result.
		/// </summary>
		public bool SetDeviceTime(string idDevice)
		{
			bool result = false;

			DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
			if (device != null && device.Connected)
			{
				result = device.SetDeviceTime(99);
			}
			else
			{
				_acTrack.AccessLogger.Error("Device Manager - > Error Setting the device time in device : " + idDevice);
			}
			return result;
		}

		/// <summary>
		/// Returns false and logs an error when the device is null or disconnected. Otherwise it
		/// returns ClearLog's result, called with false and the current time for both date
		/// arguments.
		/// </summary>
		public bool DelLog(string idDevice)
		{
			bool result = false;

			DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
			if (device != null && device.Connected)
			{
				result = device.ClearLog(false, System.DateTime.Now, System.DateTime.Now);
			}
			else
			{
				_acTrack.AccessLogger.Error("Device Manager - > Error deleting the log in device : " + idDevice);
			}
			return result;
		}

		/// <summary>
		/// Loads the time zone, converts its schedules to a Hashtable and writes them to one
		/// device. The result is true when the device is not a time-zone device or is disabled,
		/// false when it is enabled but disconnected, and otherwise SetTZInfo's result.
		/// </summary>
		public bool SetSchedule(string idDevice, string idTimezone)
		{
			bool result = true;

			//Initializing Time Zone
			AccessLogic.AccessEntities.AccessTimeZone time_zone = new AccessLogic.AccessEntities.AccessTimeZone();
			time_zone.LoadAccessTimeZone(idTimezone);
			Hashtable schedules = time_zone.ConvertSchedulesCollection();

			// This lookup uses _acTrack.Devs.AllDevices, not _deviceList as the connect and
			// disconnect methods do.
			DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[idDevice];

			if (_acTrack.Devs.IsTimeZoneDevice(device))
			{
				if (device.Enable && !device.Connected)
				{
					result = false;
				}
			
				//Check if device its connected
				if (device.Enable && device.Connected)
				{
					// Only these ten device types get InitSDK before the write; other time-zone
					// devices are written to directly.
					if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE20 || 
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE21 ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S60_AC_PRO ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_AC_PRO ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PORT_CONTROLLER_P5 ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S360_AC_PRO ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_RO ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_TCP_IP ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_360 ||
						device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_380)
					{
						device.InitSDK();
					}

					// The device is disabled during the write and re-enabled afterwards whatever
					// SetTZInfo returns.
					device.EnableDevice(false);

					result = device.SetTZInfo(time_zone.NumberTimeZones, schedules);
				
					//Change in data base the last TimeZone associate with device
					if (result)
					{
						// The database link to the time zone is updated only after a successful
						// write, so it reflects the last zone the device accepted.
						AccessLogic.AccessDevices.Devices dev = new AccessLogic.AccessDevices.Devices();
						dev.AssociateDeviceTimeZone(device.IdDevice, time_zone.IdTimeZones);
					}

					device.EnableDevice(true);
				}
			}

			return result;
		}

		/// <summary>
		/// Pushes one employee's time zone to one device. The device's restriction zone takes
		/// priority over idTimezone. Returns true when the device is unknown, not a time-zone
		/// device, disabled or disconnected, and otherwise the device write result.
		/// </summary>
		private bool SetUserScheduleInDevice(string idTimezone, string idEmployee, string idDevice)
		{
			//create the passList for the employee or visitor
			ArrayList pass_list = new ArrayList();
			AccessLogic.AccessDevices.DeviceRestrictTimezone dev_RestTimeZone = new AccessLogic.AccessDevices.DeviceRestrictTimezone();
			Visitors visitor = new Visitors();
			bool result = true;

			if (_acTrack.Devs.AllDevices.ContainsKey(idDevice))
			{
				DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[idDevice];

				if (_acTrack.Devs.IsTimeZoneDevice(device))
				{
					if (device.Enable)
					{	
						pass_list.Clear();

						//Add the employee's restriction timezone, if it does not have any, add the empl passlist selected
						string idTimeRestriction = dev_RestTimeZone.GetFirstDeviceRestrictTimezone(device.IdDevice);
							
						// Only one zone id goes into pass_list: the device's restriction zone when
						// the lookup differs from that literal, otherwise the requested
						// idTimezone.
						if (idTimeRestriction != "00000000-0000-0000-0000-000000000000")
						{
							pass_list.Add(idTimeRestriction);
						}
						else
						{
							pass_list.Add(idTimezone);
						}
						//The device takes the time zone's number
						AccessLogic.AccessEntities.AccessTimeZone timeZone = new AccessLogic.AccessEntities.AccessTimeZone();
						timeZone.LoadAccessTimeZone((string)pass_list[0]);
						// The id is replaced in place by the zone's number, so from here
						// pass_list[0] holds an int, which the casts below rely on.
						pass_list[0] = timeZone.NumberTimeZones;
						
						if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE20 || 
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE21 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S60_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PORT_CONTROLLER_P5 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S360_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_RO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_TCP_IP ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_360 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_380)
						{
							device.InitSDK();
						}

						// InitSDK above runs even for a disconnected device. When the device is
						// not connected, nothing is written and result stays true.
						if (device.Connected)
						{
							device.EnableDevice(false);
							
							Employees empl = new Employees();
							System.Data.DataTable dtEmployee = empl.GetEmployee(idEmployee, false);
							// Assumes GetEmployee returns at least one row and reads only the
							// first.
							int userid = Convert.ToInt32(dtEmployee.Rows[0]["number"]);
							string name = dtEmployee.Rows[0]["name"].ToString();
							string password = dtEmployee.Rows[0]["password"].ToString();
							Int32 privilage = 0;
							UInt32 cardNumber = 0;
							Int32 cardCustomID = 0;

							bool enable = Convert.ToBoolean(dtEmployee.Rows[0]["enable"]);
							bool hasAccess = Convert.ToBoolean(dtEmployee.Rows[0]["hasAccess"]);
		
							// These eleven types (the ten above plus HID_SDK) receive a full user
							// record with card, fingerprints and zone. Other types receive only
							// the zone list through SetUserTZ.
							if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE20 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE21 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S60_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PORT_CONTROLLER_P5 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S360_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_RO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_TCP_IP ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_360 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_380 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.HID_SDK)
							{
								Cards card = new Cards();
								//Get only the first avaliable card of the employee
								DataTable dtCard = card.GetEmployeeRFID_Card(idEmployee);
								// Only the first card row is used, and only when
								// HasEmployeeActiveCard accepts the table. Otherwise cardNumber
								// and cardCustomID stay 0.
								if (dtCard != null && dtCard.Rows.Count>0)
								{
									if (HasEmployeeActiveCard(dtCard))
									{
										cardNumber = Convert.ToUInt32(dtCard.Rows[0]["number"]);
										cardCustomID = Convert.ToInt32(dtCard.Rows[0]["customID"]);
									}
								}
									
								FingerPrints fingerprint = new FingerPrints();
								DataTable dtFinger = fingerprint.GetEmployeeFingerPrint(idEmployee);
								
								// A null fingerprint table is replaced by an empty one, so the
								// filter always receives a table and arrFinger.Count can be 0.
								if (dtFinger == null)
								{
									dtFinger = new DataTable();
								}
								
								ArrayList arrFinger = fingerprint.GetFilteredFingerPrintsList(dtFinger, device.DeviceType, idEmployee);
								// A numeric password such as "1234" becomes 1234. An empty or
								// non-numeric one such as "12a" throws inside Convert, which is
								// swallowed, so it stays -1.
								Int32 Password = -1;
								try
								{
									Password = Convert.ToInt32(password);
								}
								catch {}

								// The number is converted only when the InemConverter parameter is
								// on and IsVisitor does not match it; visitor numbers are sent
								// unchanged.
								if (_acTrack.Param.InemConverter && !visitor.IsVisitor(userid))
								{
									userid = CommonMethods.ConvertInemToDeviceNumber(userid);
								}

								int template_length = 768;
								// Zone number 1 is sent as 255, and any other number is sent as
								// is; for example, 3 stays 3.
								int specificPass = (int)pass_list[0] == 1 ? 255 : (int)pass_list[0];
								// Privilege is always 0 and the last argument is an empty byte
								// array. Fingerprints are packed by FingerprintsToBytes with a
								// template length of 768.
								result = device.SetCompleteUserInfo(userid
																									, name
																									, Password
																									, hasAccess
																									, privilage
																									, cardNumber
																									, arrFinger.Count
																									, FingerprintsToBytes(arrFinger, template_length)
																									, cardCustomID
																									, specificPass
																									, new byte[0]);
							}
							else
							{
								if (_acTrack.Param.InemConverter && !visitor.IsVisitor(userid))
								{
									userid = CommonMethods.ConvertInemToDeviceNumber(userid);
								}

								result = device.SetUserTZ(userid, pass_list);
							}

							device.EnableDevice(true);
						}
					}
				}
			}
			
			return result;
		}

		/// <summary>
		/// Pushes one employee's time zone to every device in AllDevices and returns the ids where
		/// the write failed. result is reset to true for each device, so skipped devices (not
		/// time-zone, disabled or disconnected) never appear in the list.
		/// </summary>
		public List<string> SetUserSchedule(string idTimezone, string idEmployee)
		{
		  List<string> returnValue = new List<string>();
			
			Visitors visitor = new Visitors();
			AccessLogic.AccessDevices.DeviceRestrictTimezone dev_RestTimeZone = new AccessLogic.AccessDevices.DeviceRestrictTimezone();
			ArrayList pass_list = new ArrayList();
			AccessLogic.AccessEntities.AccessTimeZone timeZone = new AccessLogic.AccessEntities.AccessTimeZone();
			// The employee's zone is loaded once, and each device's number is read from this
			// shared object.
			timeZone.LoadAccessTimeZone(idTimezone);
						
			foreach (string idDevice in _acTrack.Devs.AllDevices.Keys)
			{
				bool result = true;
				DeviceConnection device = (DeviceConnection)_acTrack.Devs.AllDevices[idDevice];
				
				if (_acTrack.Devs.IsTimeZoneDevice(device))
				{
					if (device.Enable)
					{	
						pass_list.Clear();
						
						string idTimeRestriction = dev_RestTimeZone.GetFirstDeviceRestrictTimezone(device.IdDevice);
						
						// In this method a restriction is taken as present when the lookup returns
						// neither "0" nor "-1".
						if (idTimeRestriction != "0" && idTimeRestriction != "-1")
						{
							//Add the device's restriction timezone for this employee
							timeZone.LoadAccessTimeZone(idTimeRestriction);
							// The restriction zone's number is used for this device, then the
							// employee zone is reloaded so the next device starts from it.
							pass_list.Add(timeZone.NumberTimeZones);	
							//Back to the employee's timezone for the next devices
							timeZone.LoadAccessTimeZone(idTimezone);
						}
						else
						{
							//Add the employee's timezone
							pass_list.Add(timeZone.NumberTimeZones);
						}
										
						if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE20 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE21 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S60_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PORT_CONTROLLER_P5 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S360_AC_PRO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_RO ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_TCP_IP ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_360 ||
							device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_380)
						{
							device.InitSDK();
						}

						if (device.Connected)
						{
							device.EnableDevice(false);

							Employees empl = new Employees();
							System.Data.DataTable dtEmployee = empl.GetEmployee(idEmployee, false);

							int userid = Convert.ToInt32(dtEmployee.Rows[0]["number"]);
							string name = dtEmployee.Rows[0]["name"].ToString();
							string password = dtEmployee.Rows[0]["password"].ToString();
							Int32 privilage = 0;
							UInt32 cardNumber = 0;
							Int32 cardCustomID = 0;

							bool enable = Convert.ToBoolean(dtEmployee.Rows[0]["enable"]);
							bool hasAccess = Convert.ToBoolean(dtEmployee.Rows[0]["hasAccess"]);
								
							if (device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE21 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.TIMEMATE20 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S60_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.PORT_CONTROLLER_P5 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S360_AC_PRO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_RO ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.S460_ACC5_TCP_IP ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_360 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.ES_380 ||
								device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.HID_SDK)
							{
								Cards card=new Cards();
				
								//Get only the first avaliable card of the employee
								DataTable dtCard = card.GetEmployeeRFID_Card(idEmployee);
								if (dtCard != null && dtCard.Rows.Count>0)
								{
									if (HasEmployeeActiveCard(dtCard))
									{
										cardNumber = Convert.ToUInt32(dtCard.Rows[0]["number"]);
										cardCustomID = Convert.ToInt32(dtCard.Rows[0]["customID"]);
									}
								}
									
								FingerPrints fingerprint = new FingerPrints();
								DataTable dtFinger = fingerprint.GetEmployeeFingerPrint(idEmployee);
								
								if (dtFinger == null)
								{
									dtFinger = new DataTable();
								}
								
								ArrayList arrFinger = fingerprint.GetFilteredFingerPrintsList(dtFinger, device.DeviceType, idEmployee);
								Int32 Password = -1;
								try
								{
									Password = Convert.ToInt32(password);
								}
								catch {}

								if (_acTrack.Param.InemConverter && !visitor.IsVisitor(userid))
								{
									userid = CommonMethods.ConvertInemToDeviceNumber(userid);
								}

								int template_length = 768;
								// As in SetUserScheduleInDevice, zone number 1 is sent as 255 and
								// any other number unchanged.
								int specificPass = (int)pass_list[0] == 1 ? 255 : (int)pass_list[0];
								result = device.SetCompleteUserInfo(userid
																										, name
																										, Password
																										, hasAccess
																										, privilage
																										, cardNumber
																										, arrFinger.Count
																										, FingerprintsToBytes(arrFinger, template_length)
																										, cardCustomID
																										, specificPass
																										, new byte[0]);
							}
							else
							{
								if (_acTrack.Param.InemConverter && !visitor.IsVisitor(userid))
								{
									userid = CommonMethods.ConvertInemToDeviceNumber(userid);
								}

								result = device.SetUserTZ(userid, pass_list);
							}

							// The device is re-enabled whatever the write returned.
							device.EnableDevice(true);
						}
					}
				}
				
				// Only a device whose write returned false is added, for example one whose
				// SetUserTZ or SetCompleteUserInfo call failed.
				if (!result)
				{
					returnValue.Add(idDevice);
				}
			}
      return returnValue;
		}
		
		/// <summary>
		/// Disconnects one device from _deviceList. An unknown id is only logged as a warning.
		/// </summary>
		public void DisconnectDevice(string idDevice)
		{
			if ( _deviceList.ContainsKey(idDevice) )
			{
				DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
				device.Disconnect();
			}
			else
			{
				_acTrack.AccessLogger.Warn("TCP disconnect device ->  _deviceList dont contain idDevice : " + idDevice);
			}
		}
		
		/// <summary>
		/// Opens a relay through _acTrack.Devs.GrantAccess, only when the device is connected. The
		/// manual-closing flag is read from DtDevices for this device. Any exception from the
		/// lookup or the grant is logged and swallowed, so callers get no failure signal.
		/// </summary>
		public void GrantAccessDevice(string idDevice, int relayNumber)
		{
			try
			{
				DeviceConnection device = (DeviceConnection)_deviceList[idDevice];
				if (device.Connected)
				{
					_acTrack.Devs.GrantAccess(idDevice, device, relayNumber, 
											AccessLogic.AccessDevices.Devices.IsManualClosing(_acTrack.Devs.DtDevices, device.IdDevice), -1);
				}
			}
			catch (Exception exc)
			{
				_acTrack.AccessLogger.Error("Error GrantAccessDevice!!!!", exc);
			}
		}
		
		#endregion
	}
}
