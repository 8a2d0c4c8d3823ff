/*
 * Runs a line-based TCP command server. A background thread accepts clients, and each client is
 * then served on its own background thread. Each UTF-8 line a client sends is split on ';' and
 * dispatched by its first field to the owning AccessControlManager or to the DeviceManager, and
 * one reply line is written back. The _clients list is shared by the accept thread, the client
 * threads, StopTCPServer and BroadcastMessage, so every use of it locks the list. Writes lock the
 * TcpClient itself, so a reply and a broadcast never interleave on one stream. Device requests
 * need the DeviceManager property to be set first; until then they end in the generic ERROR reply.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DeviceConnections;

namespace AccessTrackControlManager
{
    /// <summary>
    /// TCP server of the clients: each request is one text line, the name of a public method of
    /// DeviceManager or AccessControlManager and its arguments separated by ';', answered by one line
    /// </summary>
    public class TCP_MessagesManager
    {
        #region Var
        /// <summary>
        /// Bound to IPAddress.Any, so the port is open on every local interface.
        /// </summary>
        TcpListener _listener;
        /// <summary>
        /// The connected clients, guarded by lock(_clients). Entries are added on accept and
        /// removed when their serving thread ends.
        /// </summary>
        List<TcpClient> _clients = new List<TcpClient>();
        AccessControlManager _owner;
        DeviceManager _deviceManager;
        /// <summary>
        /// Loop flag of ListenClients. StopTCPServer clears it before stopping the listener, so the
        /// SocketException from the blocked accept ends the loop instead of starting another wait.
        /// </summary>
        bool _running;

        public DeviceManager DeviceManager
        {
            get { return _deviceManager; }
            set { _deviceManager = value; }
        }
        #endregion

        #region method

        /// <summary>
        /// Listening starts inside the constructor. The accept thread is a background thread, so it
        /// does not keep the process alive on exit.
        /// </summary>
        public TCP_MessagesManager(int port, AccessControlManager owner)
        {
            _owner = owner;
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            _running = true;

            Thread listenThread = new Thread(ListenClients);
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        /// <summary>
        /// Clears the flag, stops accepting, then closes every client. Their blocked ReadLine calls
        /// fail, and the serving threads remove entries that Clear has already dropped.
        /// </summary>
        public void StopTCPServer()
        {
            _running = false;
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        /// <summary>
        /// Re-enables each connected device in DeviceList through EnableDevice(true); devices that
        /// are not connected are skipped.
        /// </summary>
        public void ReleaseAllDevices()
        {
            foreach (DeviceConnection device in _deviceManager.DeviceList.Values)
            {
                if (device.Connected)
                {
                    device.EnableDevice(true);
                }
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and sends them to every client as one line. The _clients lock
        /// is held while writing, so accepts and disconnects wait until all sends finish.
        /// </summary>
        public void BroadcastMessage(List<byte> message)
        {
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    SendLine(client, Encoding.UTF8.GetString(message.ToArray()));
                }
            }
        }

        void ListenClients()
        {
            while (_running)
            {
                try
                {
                    // Blocks until a client connects, or until Stop makes it throw.
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    Thread clientThread = new Thread(ServeClient);
                    clientThread.IsBackground = true;
                    clientThread.Start(client);
                }
                catch (SocketException)
                {
                    //O servidor foi parado
                }
            }
        }

        /// <summary>
        /// Replies are written in request order on the same thread. ReadLine returns null when the
        /// peer closes, and both that end and any exception fall through to the removal and Close
        /// below.
        /// </summary>
        void ServeClient(object clientObj)
        {
            TcpClient client = (TcpClient)clientObj;
            try
            {
                StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string request;
                while ((request = reader.ReadLine()) != null)
                {
                    // Trim drops a trailing '\r' from CRLF senders and stray spaces, so
                    // "ConnectDevice;3\r\n" dispatches as "ConnectDevice".
                    SendLine(client, ProcessRequest(request.Trim()));
                }
            }
            catch (Exception)
            {
                //O cliente desligou-se ou o servidor foi parado
            }
            lock (_clients)
            {
                _clients.Remove(client);
            }
            client.Close();
        }

        /// <summary>
        /// Appends the '\n' terminator. Write errors from a dropped client are swallowed, so the
        /// caller never sees them.
        /// </summary>
        void SendLine(TcpClient client, string line)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
                lock (client)
                {
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                //O cliente já não está ligado
            }
        }

        string ProcessRequest(string request)
        {
            // "GrantAccessDevice;5;2" gives ["GrantAccessDevice","5","2"]. An empty line gives
            // [""], which reaches default as "ERROR unknown request ".
            string[] args = request.Split(';');
            try
            {
                switch (args[0])
                {
                    #region AccessControlManager
                    // Owner-level commands take no arguments and answer "OK" once the call
                    // returns; any exception becomes the generic ERROR line.
                    case "ReconnectTCPServer": _owner.ReconnectTCPServer(); return "OK";
                    case "ReconnectDevices": _owner.ReconnectDevices(); return "OK";
                    case "destroyAndBuild": _owner.destroyAndBuild(); return "OK";
                    case "DeleteUsersFromDevices": _owner.DeleteUsersFromDevices(); return "OK";
                    case "inBioSchedule": _owner.inBioSchedule(); return "OK";
                    case "SupremaSchedule": _owner.SupremaSchedule(); return "OK";
                    case "ReleaseAllDevices": _owner.ReleaseAllDevices(); return "OK";
                    case "SyncPOSUsers": _owner.SyncPOSUsers(); return "OK";
                    case "CleanDailyVisitorsTickets": _owner.CleanDailyVisitorsTickets(); return "OK";
                    case "CheckAccessZoneCapacity":
                        // With only the command name the owner checks capacity; otherwise
                        // DeviceManager gets args[1] and args[2]. "CheckAccessZoneCapacity;x" has
                        // no args[2] and is answered as missing arguments.
                        if (args.Length == 1) _owner.CheckAccessZoneCapacity();
                        else _deviceManager.CheckAccessZoneCapacity(args[1], args[2]);
                        return "OK";
                    #endregion

                    #region DeviceManager
                    // Results are sent as their ToString() text.
                    case "AddInbioMultiCard": return _deviceManager.AddInbioMultiCard(args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]).ToString();
                    case "DeleteInbioMultiCard": return _deviceManager.DeleteInbioMultiCard(args[1], args[2]).ToString();
                    case "DisconnectAllDevices": _deviceManager.DisconnectAllDevices(); return "OK";
                    case "ConnectDevice": _deviceManager.ConnectDevice(args[1]); return "OK";
                    case "DisconnectDevice": _deviceManager.DisconnectDevice(args[1]); return "OK";
                    case "SetAccessTime":
                        // Six dates follow the device id, each parsed by ToDate; one bad date
                        // fails the whole request before SetAccessTime runs.
                        _deviceManager.SetAccessTime(args[1], ToDate(args[2]), ToDate(args[3]), ToDate(args[4]), ToDate(args[5]), ToDate(args[6]), ToDate(args[7]));
                        return "OK";
                    case "SetDeviceTime": return _deviceManager.SetDeviceTime(args[1]).ToString();
                    case "DelLog": return _deviceManager.DelLog(args[1]).ToString();
                    case "SetSchedule": return _deviceManager.SetSchedule(args[1], args[2]).ToString();
                    // The returned items are sent as one comma-separated line.
                    case "SetUserSchedule": return string.Join(",", _deviceManager.SetUserSchedule(args[1], args[2]));
                    case "GrantAccessDevice": _deviceManager.GrantAccessDevice(args[1], Convert.ToInt32(args[2])); return "OK";
                    // DataTable results are flattened by ToText so they fit on one reply line.
                    case "GetMovimentsOffLineDevice": return ToText(_deviceManager.GetMovimentsOffLineDevice(args[1]));
                    case "GetUsersOnDevice": return ToText(_deviceManager.GetUsersOnDevice(args[1], Convert.ToInt32(args[2])));
                    case "ChangeDeviceTimezone": return _deviceManager.ChangeDeviceTimezone(args[1], args[2]).ToString();
                    case "ChangeInbioDeviceParameters": return _deviceManager.ChangeInbioDeviceParameters(args[1], args[2]).ToString();
                    case "AddInbioDeviceEvents": return _deviceManager.AddInbioDeviceEvents(args[1], args[2]).ToString();
                    case "DeleteInbioDeviceEvents": return _deviceManager.DeleteInbioDeviceEvents(args[1], args[2]).ToString();
                    case "DeleteAdmin": return _deviceManager.DeleteAdmin(args[1]).ToString();
                    case "DeleteUsers": return _deviceManager.DeleteUsers(args[1], Convert.ToInt32(args[2])).ToString();
                    case "StartEnroll":
                        byte[] template = _deviceManager.StartEnroll(args[1]);
                        // The binary template goes out as Base64 so it stays on one line. A null
                        // template gives an empty line.
                        return template == null ? "" : Convert.ToBase64String(template);
                    case "ReadCard": return _deviceManager.ReadCard(args[1]) ?? "";
                    case "ReadSystemInfo": return _deviceManager.ReadSystemInfo(args[1]);
                    case "ReadConfig": return _deviceManager.ReadConfig(args[1]);
                    // Fields from index 2 onward are rejoined with ';' so the value can itself
                    // hold ';': "SetSystemInfo;7;a;b" passes "7" and "a;b".
                    case "SetSystemInfo": return _deviceManager.SetSystemInfo(args[1], string.Join(";", args.Skip(2))).ToString();
                    case "IsDeviceConnected": return _deviceManager.IsDeviceConnected(args[1]).ToString();
                    case "ResetAntiPassBack": return _deviceManager.ResetAntiPassBack().ToString();
                    case "importerInBioSchedule": _deviceManager.importerInBioSchedule(); return "OK";
                    case "SetUserDevice":
                        // Convert.ToBoolean on a string accepts only "true"/"false" (any case).
                        // "1" or "0" throws FormatException and gets the generic ERROR reply.
                        return _deviceManager.SetUserDevice(args[1], Convert.ToInt32(args[2]), Convert.ToBoolean(args[3]), Convert.ToBoolean(args[4]), Convert.ToBoolean(args[5]),
                            Convert.ToBoolean(args[6]), Convert.ToBoolean(args[7]), Convert.ToInt32(args[8]), Convert.ToInt32(args[9])).ToString();
                    case "SetVisitorDevice":
                        return _deviceManager.SetVisitorDevice(args[1], Convert.ToInt32(args[2]), Convert.ToBoolean(args[3]), Convert.ToBoolean(args[4]), Convert.ToBoolean(args[5]),
                            Convert.ToBoolean(args[6]), Convert.ToBoolean(args[7]), Convert.ToInt32(args[8]), Convert.ToInt32(args[9])).ToString();
                    #endregion

                    default: return "ERROR unknown request " + args[0];
                }
            }
            catch (IndexOutOfRangeException ex) when (ex.TargetSite.Name == nameof(ProcessRequest))
            {
                // The filter matches only when ProcessRequest itself indexed past the end of args.
                // An IndexOutOfRangeException thrown inside a called method has another TargetSite
                // and falls to the generic catch.
                return "ERROR missing arguments for " + args[0];
            }
            catch (Exception ex)
            {
                // The exception message is sent after the request name, e.g. "ERROR ConnectDevice:
                // ...".
                return "ERROR " + args[0] + ": " + ex.Message;
            }
        }

        static DateTime ToDate(string text)
        {
            // The invariant culture keeps parsing independent of the machine's regional settings;
            // text such as "yyyy-MM-dd HH:mm" parses, and unparsable text throws FormatException.
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        static string ToText(DataTable dt)
        {
            // Columns are joined with ',' and rows with '|': rows [1,"A"] and [2,"B"] give
            // "1,A|2,B". DBNull becomes "", and an empty table gives "".
            return string.Join("|", dt.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
        }

        #endregion
    }
}
