/*
 * Extends the device manager with InBio operations: adding and deleting multi-card entries, and
 * enforcing an access zone's maximum capacity. Each method looks up the device connection in
 * _deviceList by id and acts only if that device is an InBio and connected. The capacity check
 * counts the last-movement rows of visitors and employees across the zone's devices. At or above
 * the limit it stores, then sends an operation-2 call for, each device authorization whose Pin is
 * not among the counted numbers. Below the limit it resends the stored records with operation 1
 * and deletes each one the device accepts.
 */
using System;
using System.Data;


namespace AccessTrackControlManager
{
    public partial class DeviceManager
    {
        #region INBio Device
         
        /// <summary>
        /// Returns false when the id is unknown, the device is not an InBio, or it is disconnected.
        /// Otherwise it returns the device's own result for the multi-card entry at index for
        /// doorId, with up to five groups.
        /// </summary>
        public bool AddInbioMultiCard(string idDevice, string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            if(!_deviceList.ContainsKey(idDevice))
                return false;

            DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if(device.DeviceType!= DeviceConnections.DeviceConnection.DevicesType.InBio)
                return false;

            if(device.Connected)
                return device.setInbioMultiCard(index, doorId, group1, group2, group3, group4, group5);
            
            return false;

        }

        /// <summary>
        /// Applies the same three checks as AddInbioMultiCard. The device call gets the index and
        /// an empty second argument.
        /// </summary>
        public bool DeleteInbioMultiCard(string idDevice, string index)
        {
            if (!_deviceList.ContainsKey(idDevice))
                return false;
            DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[idDevice];
            if (device.DeviceType != DeviceConnections.DeviceConnection.DevicesType.InBio)
                return false;

            if (device.Connected)
                return device.deleteInbioMultiCard(index, "");

            return false;
        }
        #endregion

        #region Users managemen
        
        /// <summary>
        /// A non-empty idZones selects zones by id, and an empty one selects the zone of idDevice.
        /// Only the first returned row is used, and a maxCapacity of zero or less skips the whole
        /// check.
        /// </summary>
        public void CheckAccessZoneCapacity(string idDevice, string idZones)
        {
            // This buffer is filled through ref by every InbioData call that uses it, and is
            // reused across devices and operations.
            string data = "";

             AccessLogic.AccessEntities.Zones ZonesData = new AccessLogic.AccessEntities.Zones();
            DataTable dt = null;
            if (idZones != "")
            {
                dt = ZonesData.getAccessZonesById(idZones);
            }
            else
            {
                dt = ZonesData.getAccessZonesByDevice(idDevice);
            }
            if (dt != null && dt.Rows.Count > 0)
            {
                int maxCapacity = Convert.ToInt32(dt.Rows[0]["maxCapacity"]);
                string idAccessZones = dt.Rows[0]["idAccessZones"].ToString();
                if (maxCapacity > 0)
                {
                    DataTable dtAccessZones = ZonesData.GetAllAccessZonesDevices(idAccessZones);
                    // Builds a quoted, comma-separated id list: rows D1 and D2 give "'D1', 'D2'".
                    // Both movement queries receive this list.
                    string idDevices = "";
                    if (dtAccessZones != null && dtAccessZones.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtAccessZones.Rows.Count; i++)
                        {
                            if (idDevices != "")
                            {

                                idDevices += ", ";
                            }
                            idDevices += String.Format("'{0}'", dtAccessZones.Rows[i]["idDevices"].ToString());
                        }

                        AccessLogic.AccessEntities.EmployeeMoviments employeeMove = new AccessLogic.AccessEntities.EmployeeMoviments();
                        AccessLogic.AccessEntities.VisitorMoviments visitMove = new AccessLogic.AccessEntities.VisitorMoviments();
                        DataTable dVisits = visitMove.GetVisitorsLastMoviment(idDevices);
                        DataTable dEm = employeeMove.GetEmployeesLastMoviment(idDevices);
                        // If either movement query returns null, neither the restricting nor the
                        // restoring branch runs.
                        if (dVisits != null && dEm != null)
                        {
                            // Example: maxCapacity 10 with 4 visitor rows and 6 employee rows
                            // gives 10 >= 10, so the restricting branch runs. With 9 rows in
                            // total, the restoring branch runs instead.
                            if (dVisits.Rows.Count + dEm.Rows.Count >= maxCapacity)
                            {
                                // Each number is followed by ';', giving for example "12;7;".
                                string userNumbers = "";
                                foreach (DataRow r in dVisits.Rows)
                                {
                                    userNumbers += r["number"] + ";";
                                }

                                foreach (DataRow r in dEm.Rows)
                                {
                                    userNumbers += r["number"] + ";";
                                }

                                for (int i = 0; i < dtAccessZones.Rows.Count; i++)
                                {
                                    if (_deviceList.ContainsKey(dtAccessZones.Rows[i]["idDevices"].ToString()))
                                    {
                                        DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[dtAccessZones.Rows[i]["idDevices"].ToString()];
                                        if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.InBio && device.Connected)
                                        {
                                            // Operation 0 on table userauthorize with filter "*"
                                            // fills data with rows separated by '\r'. A row may
                                            // start with '\n', which is stripped below.
                                            device.InbioData(0, "userauthorize", "*", "", "", ref data);
                                            string[] deviceUsers = data.Split('\r');
                                            foreach (string userData in deviceUsers)
                                            {
                                                // Skips the header row, which contains "Pin", and
                                                // any part holding a NUL character.
                                                if (userData.Contains("Pin") || userData.Contains("\0"))
                                                    continue;

                                                // Each row is read as Pin, AuthorizeTimezoneId,
                                                // AuthorizeDoorId in that order.
                                                string[] registers = userData.Replace("\n", "").Split(',');
                                                string Pin = registers[0];
                                                string AuthorizeTimezoneId = registers[1];
                                                string AuthorizeDoorId = registers[2];
                                                // Wrapping both sides in ';' makes the match exact.
                                                // With "12;7;" the searched text is ";12;7;", so Pin
                                                // 7 is skipped, while Pin 1 (";1;") is not found and
                                                // is processed.
                                                if (!(";" + userNumbers).Contains(";" + Pin + ";"))
                                                {
                                                    // Uses the device's tab-separated key=value form
                                                    // ending in CRLF, so the restoring branch can send
                                                    // it back unchanged with operation 1.
                                                    string strData = string.Format("Pin={0}\tAuthorizeTimezoneId={1}\tAuthorizeDoorId={2}\r\n", Pin, AuthorizeTimezoneId, AuthorizeDoorId);

                                                    ZonesData.AddDevicesInbioAuthorizations(device.IdDevice, strData);

                                                    string error = "";
                                                    // The record is stored before this call, so it is
                                                    // saved even if the call fails. The text returned in
                                                    // error is not examined.
                                                    device.InbioData(2, "userauthorize", "Pin=" + Pin, "", "", ref error);

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Below capacity, every connected InBio device of the zone has its
                                // stored authorizations sent back.
                                for (int i = 0; i < dtAccessZones.Rows.Count; i++)
                                {
                                    if (_deviceList.ContainsKey(dtAccessZones.Rows[i]["idDevices"].ToString()))
                                    {
                                        DeviceConnections.DeviceConnection device = (DeviceConnections.DeviceConnection)_deviceList[dtAccessZones.Rows[i]["idDevices"].ToString()];
                                        if (device.DeviceType == DeviceConnections.DeviceConnection.DevicesType.InBio && device.Connected)
                                        {

                                            DataTable dtData = ZonesData.GetDevicesInbioAuthorizations(dtAccessZones.Rows[i]["idDevices"].ToString());
                                            if (dtData != null && dtData.Rows.Count > 0)
                                            {
                                                foreach (DataRow r in dtData.Rows)
                                                {
                                                    // A stored row is deleted only when the device
                                                    // accepts it, so rejected rows stay and are tried
                                                    // again on the next check.
                                                    if (device.InbioData(1, "userauthorize", r["strData"].ToString(), "", "", ref data))
                                                    {
                                                        //Elimina o registo
                                                        ZonesData.DeleteDevicesInbioAuthorizations(r["idDevicesInbioAuthorizations"].ToString());
                                                    }
                                                }


                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion

    }
}
