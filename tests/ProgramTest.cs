/*
 * Runs the access program inside tests against a fresh SQLite database and a real TCP port. Start
 * deletes tests.db, builds an AccessTrack, inserts the seed rows plus the test's own rows, then
 * builds a second AccessTrack and an AccessControlManager on a port the OS reported free. The
 * helpers then reach devices directly, send requests through Client, query the same database over
 * the configured connection string, or run a job in an AppDomain whose config lacks chosen keys.
 * Parallel runs are disabled because every test deletes and rebuilds the same tests.db file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using AccessLogic;
using AccessTrackControlManager;
using DeviceConnections;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the program as Program.Main joins it, over a new database made from the shipped schema
    /// with the rows below and those of the test, on a free TCP port
    /// </summary>
    public abstract class ProgramTest
    {
        /// <summary>
        /// Kept static so the Seed interpolation below and the tests' movType checks use the same
        /// values the program reads.
        /// </summary>
        protected static readonly string Granted = Parameters.oidMovimentsTypeAccessGranted;
        protected static readonly string Denied = Parameters.oidMovimentsTypeAccessDenied;
        protected static readonly string Exit = Parameters.oidMovimentsDirectionExit;

        /// <summary>
        /// Door 1 carries Granted, door 3 Denied and door 2 '-1'; RulesTests expects door 2 to
        /// follow the inbio 08:00–18:00 DevicesSchedules row. Device noip has an empty ip and off
        /// has enable 0, which the failure tests depend on.
        /// </summary>
        static readonly string Seed = $@"
INSERT INTO Devices (idDevices, name, ip, type, timeTrackType, timeZoneDevice, deleteMovimentsAfterImport, enable) VALUES
    ('inbio', 'InBio', 'localhost', 'ZkInbio', 'DEVICE_inBIO260', 1, 0, 1),
    ('tm20', 'TimeMate', 'localhost', 'VEF700', 'TIMEMATE20', 1, 0, 1),
    ('zk', 'ZK', 'localhost', 'VEF400', NULL, 1, 1, 1),
    ('noip', 'Sem IP', '', 'VEF700', NULL, 0, 0, 1),
    ('off', 'Desligado', 'localhost', 'VEF700', NULL, 0, 0, 0);
INSERT INTO Employees (idEmployees, number, name, password, hasAccess, privilege, idTimeZones) VALUES
    ('e1', 1, 'Ana', '1234', 1, 0, 'tz2'), ('e2', 2, 'Rui', '', 0, 1, NULL);
INSERT INTO Cards (idCards, idEmployees, number) VALUES ('c1', 'e1', '5551');
INSERT INTO FingerPrints (idEmployees, fingerIndex, template) VALUES ('e1', 3, 'AQID');
INSERT INTO Visitors (idVisitors, number, name, idVisitorCardRequisition) VALUES ('v1', 900, 'Vera Visitante', '6f1f1a52-3d3c-4a5e-9a53-0c1b2b1e7a11');
INSERT INTO VisitorCardRequisitions VALUES ('6f1f1a52-3d3c-4a5e-9a53-0c1b2b1e7a11', '7771');
INSERT INTO TimeZones VALUES ('tz1', 3), ('tz2', 4);
INSERT INTO TimeZoneIntervals VALUES ('tz1', 1, '08:00', '18:00');
INSERT INTO Doors (idDoors, idDevices, doorNumber, movimentType, doorMovimentType) VALUES
    ('door1', 'inbio', 1, '{Granted}', ''), ('door2', 'inbio', 2, '-1', ''), ('door3', 'inbio', 3, '{Denied}', '');
INSERT INTO DevicesSchedules VALUES ('inbio', '08:00', '18:00');
";

        protected AccessTrack AcTrack;
        protected AccessControlManager Manager;
        protected int Port;

        protected void Start(string rows = "")
        {
            File.Delete("tests.db");
            // This first AccessTrack is discarded; the rows go in after it, and only the second
            // one, built after Exec, is kept.
            new AccessTrack();
            Exec(Seed + rows);
            AcTrack = new AccessTrack();
            // Binding port 0 makes the OS choose a free port; the listener is stopped at once so
            // the manager can bind that number.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Manager = new AccessControlManager(Port, AcTrack);
        }

        protected DeviceConnection Device(string idDevice)
        {
            // Throws if the entry for idDevice is not a DeviceConnection.
            return (DeviceConnection)AcTrack.Devs.AllDevices[idDevice];
        }

        protected string Ask(string request)
        {
            // Each call opens its own connection and closes it once the answer is read.
            using (Client client = new Client(Port))
            {
                return client.Ask(request);
            }
        }

        // A punch at the device today at that hour
        protected bool Punch(string idDevice, int number, int door, int hour)
        {
            // The hour is added to today's midnight, so hour 20 stamps the punch at 20:00 today.
            return Device(idDevice).Punch(number, DateTime.Today.AddHours(hour), 1, 0, door, 0, "0", "");
        }

        protected static object Scalar(string sql)
        {
            using (SqliteConnection con = new SqliteConnection(ConfigurationManager.ConnectionStrings["AccessTrack"].ConnectionString))
            {
                con.Open();
                // ExecuteScalar gives the first column of the first row, or null when there are no
                // rows; Exec relies on it for statements that return nothing.
                return new SqliteCommand(sql, con).ExecuteScalar();
            }
        }

        protected static void Exec(string sql)
        {
            Scalar(sql);
        }

        protected static long Count(string tableAndWhere)
        {
            // The argument is pasted after FROM, so it may carry a WHERE clause, as in
            // Count("MovimentsFromDevice WHERE idDevices = 'tm20'").
            return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + tableAndWhere));
        }

        // Runs the job in a new application domain whose configuration lacks these settings; answers the job's "result"
        protected static object WithoutSettings(CrossAppDomainDelegate job, params string[] keys)
        {
            string config = Path.GetFullPath("without.config");
            XDocument doc = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Removes every add element whose key attribute is in keys, wherever it sits in the
            // copied config.
            doc.Descendants("add").Where(a => keys.Contains((string)a.Attribute("key"))).Remove();
            doc.Save(config);
            AppDomain domain = AppDomain.CreateDomain("without", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The job runs inside the new domain and must call SetData("result", ...) there;
                // if it sets nothing, GetData answers null.
                domain.DoCallBack(job);
                return domain.GetData("result");
            }
            finally
            {
                // Unloaded in finally so the domain goes away even when the job throws.
                AppDomain.Unload(domain);
            }
        }
    }

    /// <summary>
    /// A TCP client of the program
    /// </summary>
    public class Client : IDisposable
    {
        TcpClient _tcp;
        StreamReader _reader;
        StreamWriter _writer;

        public Client(int port)
        {
            _tcp = new TcpClient("localhost", port);
            // After 5000 ms without data ReadLine throws IOException, which ReadLine below turns
            // into null, so a missing answer fails the test instead of hanging it.
            _tcp.ReceiveTimeout = 5000;
            _reader = new StreamReader(_tcp.GetStream());
            // AutoFlush sends each request immediately, and NewLine "\n" ends it with a bare LF on
            // every platform.
            _writer = new StreamWriter(_tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        // Sends the request and answers its line, passing over the status lines sent meanwhile
        public string Ask(string request)
        {
            _writer.WriteLine(request);
            string line;
            // Answers the first line not starting with "StatusDevice;", or null once the stream
            // ends or times out.
            while ((line = ReadLine()) != null && line.StartsWith("StatusDevice;"))
            {
            }
            return line;
        }

        public string ReadLine()
        {
            try
            {
                return _reader.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}
