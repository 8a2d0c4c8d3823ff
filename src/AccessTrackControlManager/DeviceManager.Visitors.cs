/*
 * Pushes one visitor's credentials from the database to one access-control device and records in
 * the database that the visitor is on that device. The visitor row is looked up by enroll number.
 * It is then reduced to a name, a numeric password and an optional card number, and these are sent
 * to the device. Fingerprints follow, either one at a time or packed into a single complete-user
 * call, depending on the device type, and a face may follow too. A successful upload ends by
 * pushing the visitor's schedule through ScheduleToInBioVisitor.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;
using AccessLogic.AccessDevices;
using AccessLogic.AccessEntities;
using DeviceConnections;

namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        public bool SetVisitorDevice(string deviceID, int enrollNumber, bool hasPassword, bool hasCard, bool hasFingerPrint, bool hasFace, bool hasAccess, int previlege, int doorsInBio)
        {
            // A device ID of "0" counts as success without any lookup, connection or database
            // change.
            if (deviceID == "0")
                return true;

            // An ID that is not in _deviceList returns false from the final else branch.
            if (_deviceList.ContainsKey(deviceID))
            {
                DeviceConnection device = (DeviceConnection)_deviceList[deviceID];

                // Only one reconnect is tried, with a 100 ms pause before and after it. If the
                // device is still offline, the method logs it and returns false.
                if (!device.Connected)
                {
                    Thread.Sleep(100);
                    device.ConnectEthernet();
                    Thread.Sleep(100);
                }

                if (!device.Connected)
                {
                    _acTrack.AccessLogger.Debug("Device is not connected: " + device.Name);
                    return false;
                }

                
                var visitors = new Visitors();
                // The code reads Rows[0] with no row check, so the enroll number must match an
                // existing visitor. An empty table would throw here.
                var dtVisitor = visitors.GetVisitorFromNumber(enrollNumber,false);
                var idVisitor = dtVisitor.Rows[0]["idVisitors"].ToString();

                // For these two device types, the visitor is only linked to the device in the
                // database, and the method returns true. Nothing is written to the hardware, and
                // the link is added only once.
                if (device.DeviceType == DeviceConnection.DevicesType.VFC2 ||
                    device.TimeTrackDeviceType == DeviceConnection.TimeTrackDevicesType.VEW602)
                {
                    var devices = new Devices();
                    if (!devices.IsVisitorAlreadyInDevice(device.IdDevice, idVisitor))
                        devices.AddVisitorToDevice(idVisitor, device.IdDevice);

                    return true;
                }


                var name = dtVisitor.Rows[0]["name"].ToString();

                // Names are cut to their first 8 characters, so "Alexandra" is sent as "Alexandr".
                if (name.Length > 8)
                    name = name.Substring(0, 8);

                int password = 0;

                // A null or non-numeric password column makes Convert throw. The empty catch then
                // leaves the password at 0.
                try { password = Convert.ToInt32(dtVisitor.Rows[0]["password"]); }
                catch { }

                var cardRequisition = new CardRequisition();
                uint cardNumber = 0;
                int cardCustomID = 0;
                var idCardRequisition = dtVisitor.Rows[0]["idVisitorCardRequisition"].ToString();
                // A card number is sent only when the requisition ID parses as a Guid, a
                // requisition row exists and hasCard is true. Otherwise cardNumber stays 0 and
                // goes to the device as "0".
                if (idCardRequisition != "")
                {
                    Guid g;
                    if (Guid.TryParse(idCardRequisition, out g))
                    {
                        DataTable dt = cardRequisition.GetVisitorCardRequisition(idCardRequisition);
                        if (dt != null && dt.Rows.Count > 0 && hasCard)
                        {
                            cardNumber = Convert.ToUInt32(dt.Rows[0]["cardNumber"]);
                        }
                    }
                }

                var fingerPrints = new FingerPrints();
                DataTable dtFingers = fingerPrints.GetVisitorFingerPrint(idVisitor);

                // An empty table stands in when no fingerprint data was found or when
                // hasFingerPrint is false, so the filtered list below is built from no rows.
                if (dtFingers == null || !hasFingerPrint)
                {
                    dtFingers = new DataTable();
                }

                var dtFaces = new DataTable();

                
                bool result = false;

                device.RefreshData();

                 _acTrack.AccessLogger.Debug("send visitor: " + enrollNumber);
                 // The basic user record is written first. Its result decides whether the database
                 // link below is added, and, unless the complete-user block later replaces it,
                 // whether the schedule is pushed at the end.
                 result = device.SetUserInfo(enrollNumber, name, password.ToString(), 0, hasAccess, cardNumber.ToString(), hasAccess, "");

                 _acTrack.AccessLogger.Debug("sucessSetingUserInfo " + result);

                 device.RefreshData();

                var devices1 = new Devices();
                if (result && !devices1.IsVisitorAlreadyInDevice(device.IdDevice, idVisitor))
                    devices1.AddVisitorToDevice(idVisitor, device.IdDevice);

                    ArrayList fingers = fingerPrints.GetFilteredFingerPrintsList(dtFingers, device.DeviceType, idVisitor);

                    for (int i = 0; i < fingers.Count; i++)
                    {
                        bool enrollFinger = true;
                        var fingerData = (FingerPrints)fingers[i];


                        // VEF700 and VEF400 take each template through the overload that also
                        // carries the raw bytes.
                        if (device.DeviceType == DeviceConnection.DevicesType.VEF700 ||
                            device.DeviceType == DeviceConnection.DevicesType.VEF400)
                        {
                            enrollFinger = device.SetEnrollData(enrollNumber, fingerData.Index, 0, fingerData.TemplateStr, Convert.ToInt32(fingerData.Password), fingerData.TemplateBytes);
                        }
                        else
                        {
                            // Every type not excluded here gets each template as a string,
                            // followed by a 500 ms pause. The excluded types skip per-finger
                            // uploads because the block below sends all their fingers in one
                            // packed call.
                            if (device.DeviceType != DeviceConnection.DevicesType.VExpress &&
                                device.DeviceType != DeviceConnection.DevicesType.VEF330 &&
                                device.DeviceType != DeviceConnection.DevicesType.VFIPE &&
                                device.DeviceType != DeviceConnection.DevicesType.VSPEC &&
                                device.DeviceType != DeviceConnection.DevicesType.VLE &&
                                device.DeviceType != DeviceConnection.DevicesType.VPFIP &&
                                device.DeviceType != DeviceConnection.DevicesType.VWIN &&
                                device.DeviceType != DeviceConnection.DevicesType.VBnW &&
                                device.DeviceType != DeviceConnection.DevicesType.VBIO &&
                                device.DeviceType != DeviceConnection.DevicesType.VBnW_20 &&
                                device.DeviceType != DeviceConnection.DevicesType.VBIO20)
                            {
                                enrollFinger = device.SetEnrollData(enrollNumber, fingerData.Index, 0, fingerData.TemplateStr, Convert.ToInt32(fingerData.Password));
                                _acTrack.AccessLogger.Debug(String.Format("result send finger {0} for device: {1}", fingerData.Index, enrollFinger));
                                Thread.Sleep(500);

                            }
                            else
                            {
                                enrollFinger = false;
                            }
                            
                        }
                        
                        device.RefreshData();

                    }

                if (hasFace)
                {
                    Faces faceLogic = new Faces();

                    ArrayList faceList = faceLogic.BuildFaceList(enrollNumber.ToString(), dtFaces, Devices.DeviceType.VFM200);

                    if (faceList.Count> 0)
                    {
                        device.SetFace(device.MachineNumber, enrollNumber, 50, ((Faces)faceList[0]).TemplateStr, ((Faces)faceList[0]).TemplateStr.Length);
                    }
                }


                if (device.DeviceType == DeviceConnection.DevicesType.VEF330 ||
                        device.DeviceType == DeviceConnection.DevicesType.VExpress ||
                        device.DeviceType == DeviceConnection.DevicesType.VFIPE ||
                        device.DeviceType == DeviceConnection.DevicesType.VSPEC ||
                        device.DeviceType == DeviceConnection.DevicesType.VLE ||
                        device.DeviceType == DeviceConnection.DevicesType.VPFIP ||
                        device.DeviceType == DeviceConnection.DevicesType.VWIN ||
                        device.DeviceType == DeviceConnection.DevicesType.VBnW ||
                        device.DeviceType == DeviceConnection.DevicesType.VBIO ||
                        device.DeviceType == DeviceConnection.DevicesType.VBnW_20 ||
                        device.DeviceType == DeviceConnection.DevicesType.VBIO20)
                {
                    // Each fingerprint is packed into a 768-byte slot by FingerprintsToBytes. The
                    // duress time zone defaults to 255 unless a schedule changes it.
                    int templateLength = 768;

                    int duressTimeZone = 255;


                    //teste se nao eh para aplicar timezone exceto a padrao
                    bool fcp = true;
                    // When the FCP app setting is true, the complete-user upload runs only if a
                    // schedule for this device at the current time is found. The visitor's own
                    // schedule is checked first, and if there is none, the schedule of the
                    // visitor's first group. A missing setting reads as false, so the upload
                    // always runs.
                    if (Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["FCP"]))
                    {
                        fcp = false;

                        var schedule = new Schedules();
                        var dt = schedule.GetTimeZonesVisitorsSchedulesDate(idVisitor, deviceID, DateTime.Now);

                        if (dt != null && dt.Rows.Count > 0)
                        {
                            fcp = true;

                            var acessTZ = new AccessTimeZone();
                            acessTZ.LoadAccessTimeZone(dt.Rows[0]["idTimeZones"].ToString());

                            // A loaded time-zone number of 1 leaves the duress value at 255. Any
                            // other number, for example 3, replaces it.
                            if (acessTZ.NumberTimeZones != 1)
                            {
                                duressTimeZone = acessTZ.NumberTimeZones;
                            }
                        }
                        else // procura pelos grupos do usuário
                        {
                            var group = new Groups();
                            var dtGroups = group.GetAllGroupsFromOneVisitor(idVisitor);
                            if (dtGroups != null && dtGroups.Rows.Count > 0)
                            {
                                var idGroup = dtGroups.Rows[0]["idGroups"].ToString();
                                dt = schedule.GetTimeZonesGroupsSchedulesDate(idGroup, deviceID, DateTime.Now);
                                if (dt != null && dt.Rows.Count > 0)
                                {
                                    fcp = true;

                                    var acessTZ = new AccessTimeZone();
                                    acessTZ.LoadAccessTimeZone(dt.Rows[0]["idTimeZones"].ToString());

                                    if (acessTZ.NumberTimeZones != 1)
                                    {
                                        duressTimeZone = acessTZ.NumberTimeZones;
                                    }
                                }
                            }
                        }
                    }


                    // When this runs, its result replaces the earlier SetUserInfo result. When it
                    // is skipped, the SetUserInfo result is kept.
                    if (fcp)
                        result = device.SetCompleteUserInfo(enrollNumber, name, password, hasAccess, previlege, cardNumber, fingers.Count, FingerprintsToBytes(fingers, templateLength), cardCustomID, duressTimeZone, new byte[0]);
                }







                if (result)
                {
                    // The schedule is pushed only after the visitor's data reached the device
                    // successfully, using the caller's doorsInBio value.
                    ScheduleToInBioVisitor(device, idVisitor, enrollNumber, doorsInBio);
                }

                return result;
            }
            else
                return false;
        }


    }
}
