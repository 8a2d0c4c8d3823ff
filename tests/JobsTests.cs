/*
 * Runs one xunit test per job of the access-control manager, driving each through the text
 * commands that ProgramTest's Ask and Client send over TCP, then checking the effect on the
 * database (Count, Scalar), on the devices (Device, InbioTable, UsersOf) or on the broadcast
 * lines. Most tests call Start first, sometimes with extra SQL rows, and only then ask. A few
 * build a ReadedTagsManager, SirenePlayer or LogFile directly, and two run static helpers through
 * WithoutSettings so that the defaults used when settings are absent are exercised too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AccessTrackControlManager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, started as its users start it
    /// </summary>
    public class JobsTests : ProgramTest
    {
        /// <summary>
        /// Reads a whole Inbio table from the device as text; the rows are newline-separated, which
        /// is why the asserts below search for "\n" plus a row, so that "\n2,3,15" cannot match
        /// inside "12,3,15".
        /// </summary>
        string InbioTable(string idDevice, string table)
        {
            // Starts empty and is filled through the ref argument; "*" asks for every field of the
            // table.
            string data = "";
            Device(idDevice).InbioData(0, table, "*", "", "", ref data);
            return data;
        }

        string UsersOf(string idDevice)
        {
            // Answers the device's user rows as one string, or "" when the device holds no user.
            return Ask("GetUsersOnDevice;" + idDevice + ";0");
        }

        [Fact]
        public void Start_ConnectsTheEnabledDevicesAndAnswersOverTcp()
        {
            // With no SQL, Start runs on the seeded rows only: inbio connects, while noip and the
            // disabled device off stay disconnected.
            Start();
            Assert.Equal("True", Ask("IsDeviceConnected;inbio"));
            Assert.Equal("False", Ask("IsDeviceConnected;noip"));
            Assert.Equal("False", Ask("IsDeviceConnected;off"));
        }

        [Fact]
        public void ConnectAndDisconnect_ChangeTheDeviceAndTellEveryClient()
        {
            Start();
            using (Client a = new Client(Port))
            using (Client b = new Client(Port))
            {
                // b exchanges one message first so that it is already one of the server's clients
                // when a's command causes the broadcast; otherwise b's ReadLine could wait for a
                // line sent before it joined.
                b.Ask("IsDeviceConnected;inbio");
                Assert.Equal("OK", a.Ask("ConnectDevice;inbio"));
                // The broadcast is StatusDevice_SC's text, e.g. new StatusDevice_SC("inbio", true)
                // gives "StatusDevice;inbio;True", with the bool written by its ToString.
                Assert.Equal("StatusDevice;inbio;True", b.ReadLine());
                a.Ask("ConnectDevice;noip");
                // A connect that fails is still broadcast, carrying False.
                Assert.Equal("StatusDevice;noip;False", b.ReadLine());

                a.Ask("DisconnectDevice;inbio");
                Assert.False(Device("inbio").Connected);
                a.Ask("ConnectDevice;inbio");
                Assert.True(Device("inbio").Connected);
                a.Ask("DisconnectAllDevices");
                Assert.False(Device("inbio").Connected || Device("zk").Connected);
            }
        }

        [Fact]
        public void IsDeviceConnected_AsksTheSupremaServerInSupremaMode()
        {
            // A device with supremaMode 1 is asked through the Suprema path, and a disconnect must
            // turn the answer to False.
            Start("INSERT INTO Devices (idDevices, ip, type, timeTrackType, supremaMode) VALUES ('sup', 'suprema.local', 'VEF700', 'DEVICE_SUPREMA_biostar2', 1);");
            Assert.Equal("True", Ask("IsDeviceConnected;sup"));
            Ask("DisconnectDevice;sup");
            Assert.Equal("False", Ask("IsDeviceConnected;sup"));
        }

        [Fact]
        public void Reconnect_ServerStillSendsStatusAndDevicesRegisterEachPunchOnce()
        {
            Start();
            Ask("ReconnectTCPServer");
            // Gives the restarted listener time to accept again before the two clients connect.
            Thread.Sleep(300);
            using (Client a = new Client(Port))
            using (Client b = new Client(Port))
            {
                b.Ask("IsDeviceConnected;inbio");
                a.Ask("ConnectDevice;inbio");
                Assert.Equal("StatusDevice;inbio;True", b.ReadLine());
            }

            Ask("ReconnectDevices");
            Assert.True(Device("inbio").Connected);
            Punch("inbio", 1, 1, 10);
            // One punch after ReconnectDevices must give exactly one moviment; a device handled
            // twice after reconnecting would give two.
            Assert.Equal(1, Count("EmployeeMoviments"));

            Ask("destroyAndBuild");
            Punch("inbio", 1, 1, 11);
            // After destroyAndBuild the count goes from 1 to 2, so the rebuilt devices also store
            // each punch only once.
            Assert.Equal(2, Count("EmployeeMoviments"));
        }

        [Fact]
        public void ReleaseAllDevices_PutsTheDevicesBackInUse()
        {
            Start();
            Device("inbio").EnableDevice(false);
            // A disabled device refuses the punch until ReleaseAllDevices enables it again.
            Assert.False(Punch("inbio", 1, 1, 10));
            Assert.Equal("OK", Ask("ReleaseAllDevices"));
            Assert.True(Punch("inbio", 1, 1, 10));
        }

        [Fact]
        public void Timer_ResetsTheAntiPassbackAtItsTime()
        {
            // Waits past the minute change when fewer than five seconds are left, so the HH:mm
            // written below is still the current minute when the tick runs; at 10:14:57 it sleeps
            // to 10:15:03 and writes 10:15.
            if (DateTime.Now.Second > 55)
                Thread.Sleep(6000);
            Start($"INSERT INTO Parameters VALUES (1, '{DateTime.Now:HH:mm}', 0, 0);");
            // Calls the private timer handler by reflection with a null sender instead of waiting
            // for the timer.
            typeof(AccessControlManager).GetMethod("taskTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Manager, new object[] { null, EventArgs.Empty });
            // Expects the same two reset moviments that ResetAntiPassBack makes.
            Assert.Equal(2, Count("EmployeeMoviments WHERE movInfo = 'Movimento reset'"));
        }

        [Fact]
        public void ResetAntiPassBack_MakesAnExitForEachEmployee()
        {
            Start();
            Assert.Equal("True", Ask("ResetAntiPassBack"));
            // Each reset must be a granted exit, so anti-passback sees everybody outside.
            Assert.Equal(2, Count($"EmployeeMoviments WHERE movInfo = 'Movimento reset' AND doorMovimentType = '{Exit}' AND movType = '{Granted}'"));
        }

        [Fact]
        public void DeleteUsersFromDevices_HandlesEachQueue()
        {
            Start(@"INSERT INTO EmployeesToDelete VALUES (1); INSERT INTO EmployeesToReactivate VALUES (2);
INSERT INTO AccessZones VALUES ('z1', 'Z1', 0, 1); INSERT INTO AccessZonesDevices VALUES ('z1', 'tm20');
INSERT INTO UsersToProcess (idUsersToProcess, card, code, activeOrDisable) VALUES ('u1', '5551', 'Z1', 0), ('u2', '7771', 'Z1', 1), ('u3', '5551', 'NONE', 0);");
            // Puts employee 1 on inbio and visitor 900 on tm20, so the delete queue and the
            // visitor row have something to remove.
            Ask("SetUserDevice;inbio;1;true;true;false;false;true;0;0");
            Ask("SetVisitorDevice;tm20;900;false;true;false;false;true;0;0");

            Assert.Equal("OK", Ask("DeleteUsersFromDevices"));

            // Employee 1 from EmployeesToDelete is gone and employee 2 from EmployeesToReactivate
            // is back, so the list starts with Rui.
            Assert.StartsWith("2,Rui", UsersOf("inbio"));
            // Card 5551 of u1 is Ana's, so Ana lands on tm20, the device of zone Z1; card 7771 of
            // u2 is the visitor's, whose 900 row leaves tm20.
            Assert.Contains("1,Ana", UsersOf("tm20"));
            Assert.DoesNotContain("900,", UsersOf("tm20"));
            Assert.Equal("Processado como funcionário!", Scalar("SELECT message FROM UsersToProcess WHERE idUsersToProcess = 'u1'"));
            Assert.Equal("Processado como visitante!", Scalar("SELECT message FROM UsersToProcess WHERE idUsersToProcess = 'u2'"));
            // u3 names the zone NONE, which has no row, so it gets the not-found message.
            Assert.StartsWith("Não foi encontrada a zona", (string)Scalar("SELECT message FROM UsersToProcess WHERE idUsersToProcess = 'u3'"));
            // Each queue must be emptied or marked processed, including u3, whose zone was not
            // found.
            Assert.Equal(0, Count("EmployeesToDelete") + Count("EmployeesToReactivate") + Count("UsersToProcess WHERE processed = 0"));
        }

        [Fact]
        public void SupremaSchedule_SendsEmployeesWithAccessWhenAScheduleCoversToday()
        {
            // A schedule from 2000 to 2100 covers any day the test runs, so inbio must get both
            // employees.
            Start("INSERT INTO AccessSchedules (idEmployees, idDevices, idTimeZones, startDate, endDate) VALUES ('e1', 'inbio', 'tz1', '2000-01-01 00:00:00', '2100-01-01 00:00:00');");
            Ask("SupremaSchedule");
            string users = UsersOf("inbio");
            Assert.Contains("1,Ana,,0,True", users);
            Assert.Contains("2,Rui,,1,False", users);
            // zk has no schedule row and so receives nobody.
            Assert.Equal("", UsersOf("zk"));
        }

        [Fact]
        public void SyncPOSUsers_BringsThePOSUsersInLineWithTheEmployees()
        {
            Start("INSERT INTO POSUsers VALUES (7, 'Antigo');");
            Ask("SyncPOSUsers");
            // POS user 7 has no employee and is removed, while employees 1 and 2 are added;
            // group_concat over the ordered subquery gives "1,2".
            Assert.Equal("1,2", Scalar("SELECT group_concat(number) FROM (SELECT number FROM POSUsers ORDER BY number)"));
        }

        [Fact]
        public void CleanDailyVisitorsTickets_DeletesTheTickets()
        {
            Start("INSERT INTO VisitorPrintTickets VALUES ('t1', 'v1');");
            Ask("CleanDailyVisitorsTickets");
            Assert.Equal(0, Count("VisitorPrintTickets"));
        }

        [Fact]
        public void CheckAccessZoneCapacity_TakesOffThoseOutsideAtCapacityAndPutsThemBackBelow()
        {
            // e1 becomes number 12 and has a granted moviment with an empty door type, counted as
            // inside zone z1 of inbio.
            Start($@"INSERT INTO AccessZones VALUES ('z1', 'Z1', 1, 1); INSERT INTO AccessZonesDevices VALUES ('z1', 'inbio'); UPDATE Employees SET number = 12 WHERE idEmployees = 'e1';
INSERT INTO EmployeeMoviments (idEmployees, date, movType, idDevices, doorMovimentType) VALUES ('e1', '2026-01-01 10:00:00', '{Granted}', 'inbio', '');");
            Device("inbio").SetUserAuthorize("12", "3", 15);
            Device("inbio").SetUserAuthorize("2", "3", 15);

            Ask("CheckAccessZoneCapacity");
            // At capacity, number 2, who is outside, loses door 15 on timezone 3, while 12 keeps
            // it; the one removal is recorded in DevicesInbioAuthorizations.
            Assert.DoesNotContain("\n2,3,15", InbioTable("inbio", "userauthorize"));
            Assert.Contains("\n12,3,15", InbioTable("inbio", "userauthorize"));
            Assert.Equal(1, Count("DevicesInbioAuthorizations"));

            // An exit for e1 brings the zone below capacity.
            Exec($"INSERT INTO EmployeeMoviments (idEmployees, date, movType, idDevices, doorMovimentType) VALUES ('e1', '2026-01-01 12:00:00', '{Granted}', 'inbio', '{Exit}');");
            // This form names the device and the zone, and must give back the removed
            // authorization and clear its record.
            Ask("CheckAccessZoneCapacity;inbio;z1");
            Assert.Contains("\n2,3,15", InbioTable("inbio", "userauthorize"));
            Assert.Equal(0, Count("DevicesInbioAuthorizations"));
        }

        [Fact]
        public void GetMovimentsOffLineDevice_StoresTheLogAndClearsItWhenTheDeviceSaysSo()
        {
            Start();
            Punch("zk", 1, 1, 8);
            Punch("zk", 2, 1, 9);
            string answer = Ask("GetMovimentsOffLineDevice;zk");
            // The answer joins the two log records with '|', so splitting gives two parts.
            Assert.Equal(2, answer.Split('|').Length);
            Assert.Equal(2, Count("MovimentsFromDevice WHERE idDevices = 'zk'"));
            // Reads the device log after the job; it must be empty, so the job cleared it once the
            // records were stored.
            Assert.Equal(0, Device("zk").GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows.Count);
        }

        [Fact]
        public void GetUsersOnDevice_AnswersTheUsersWithTheirInbioDoors()
        {
            Start();
            Ask("SetUserDevice;inbio;1;true;true;false;false;true;0;0");
            Device("inbio").SetUserAuthorize("1", "3", 5);
            // The row ends with door 5 from the authorization set just above; with 2 as the last
            // argument nothing is answered.
            Assert.Equal("1,Ana,1234,0,True,5551,,0,5", Ask("GetUsersOnDevice;inbio;4"));
            Assert.Equal("", Ask("GetUsersOnDevice;inbio;2"));
        }

        [Fact]
        public void ChangeDeviceTimezone_GivesEachEmployeeTheTimeZoneOrItsOwn()
        {
            Start();
            Ask("SetUserDevice;tm20;1;true;true;false;false;true;0;0");
            Ask("SetUserDevice;zk;1;true;true;false;false;true;0;0");
            // tm20 is given tz1 and shows 3 in card 5551's row; zk, given 0, shows 4, the
            // employee's own time zone.
            Assert.Equal("True", Ask("ChangeDeviceTimezone;tm20;tz1"));
            Assert.Equal("True", Ask("ChangeDeviceTimezone;zk;0"));
            Assert.Contains("5551,3,", UsersOf("tm20"));
            Assert.Contains("5551,4,", UsersOf("zk"));
        }

        [Fact]
        public void InbioParametersAndEvents_AreStoredOnlyOnAZkInbio()
        {
            Start();
            Assert.Equal("True", Ask("ChangeInbioDeviceParameters;inbio;Door1Drivertime=5"));
            Assert.Contains("Door1Drivertime=5", Ask("ReadConfig;inbio"));
            // zk is not a ZK Inbio, so the parameters, and the events further down, are refused
            // with False.
            Assert.Equal("False", Ask("ChangeInbioDeviceParameters;zk;Door1Drivertime=5"));

            Assert.Equal("True", Ask("AddInbioDeviceEvents;inbio;Index=1\tEventType=8"));
            Assert.Contains("\n1,8", InbioTable("inbio", "inoutfun"));
            Assert.Equal("True", Ask("DeleteInbioDeviceEvents;inbio;Index=1"));
            Assert.DoesNotContain("\n1,8", InbioTable("inbio", "inoutfun"));
            Assert.Equal("False", Ask("AddInbioDeviceEvents;zk;Index=1\tEventType=8"));
        }

        [Fact]
        public void InbioMultiCard_IsStoredAndRemoved()
        {
            Start();
            // The seven numbers are stored as one multimcard row starting with index 1, and
            // DeleteInbioMultiCard removes that index.
            Assert.Equal("True", Ask("AddInbioMultiCard;inbio;1;2;10;20;0;0;0"));
            Assert.Contains("\n1,2,10,20,0,0,0", InbioTable("inbio", "multimcard"));
            Assert.Equal("True", Ask("DeleteInbioMultiCard;inbio;1"));
            Assert.DoesNotContain("\n1,", InbioTable("inbio", "multimcard"));
        }

        [Fact]
        public void DeleteAdmin_LeavesNoAdministrator()
        {
            Start();
            // Sends employee 2 with the fields that make ReadSystemInfo count one administrator.
            Ask("SetUserDevice;inbio;2;false;false;false;false;true;14;0");
            Assert.Contains("Administrators=1", Ask("ReadSystemInfo;inbio"));
            Assert.Equal("True", Ask("DeleteAdmin;inbio"));
            Assert.Contains("Administrators=0", Ask("ReadSystemInfo;inbio"));
        }

        [Fact]
        public void DeleteUsers_RemovesTheEmployeeOrVisitorFromTheDeviceAndItsRecord()
        {
            Start();
            Ask("SetUserDevice;inbio;1;true;true;false;false;true;0;0");
            Ask("SetVisitorDevice;inbio;900;false;true;false;false;true;0;0");
            // The product of two counts is 1 only when each table holds exactly one row.
            Assert.Equal(1, Count("EmployeesDevices") * Count("VisitorsDevices"));

            Assert.Equal("True", Ask("DeleteUsers;inbio;1"));
            Assert.Equal("True", Ask("DeleteUsers;inbio;900"));
            // Asking again for a user already removed answers False.
            Assert.Equal("False", Ask("DeleteUsers;inbio;1"));
            Assert.Equal("", UsersOf("inbio"));
            Assert.Equal(0, Count("EmployeesDevices") + Count("VisitorsDevices"));
        }

        [Fact]
        public void StartEnrollAndReadCard_AnswerWhatIsPresented()
        {
            Start();
            Device("inbio").PresentFinger(new byte[] { 1, 2, 3 });
            Device("inbio").PresentCard("123456");
            // The answer is the presented finger template in Base64: bytes 1, 2, 3 encode as
            // "AQID".
            Assert.Equal("AQID", Ask("StartEnroll;inbio"));
            Assert.Equal("123456", Ask("ReadCard;inbio"));
        }

        [Fact]
        public void SystemInfoAndConfig_AreReadAndSet()
        {
            Start();
            Assert.StartsWith("Name=InBio;", Ask("ReadSystemInfo;inbio"));
            // The positional values map in order onto the config keys checked below.
            Assert.Equal("True", Ask("SetSystemInfo;inbio;true;false;false;5;porta;10;4370;Entrada"));
            Assert.Contains("GetFingerPrints=True;GetFaces=False;GetPalm=False;DispTime=5;IpName=porta;ConnectTimeout=10;Port=4370;DeviceName=Entrada", Ask("ReadConfig;inbio"));
        }

        [Fact]
        public void SetUserDevice_SendsTheEmployeeWithCardFingersAndInbioTimeZone()
        {
            Start("INSERT INTO AccessSchedules (idEmployees, idDevices, idTimeZones, startDate, endDate) VALUES ('e1', 'inbio', 'tz1', '2000-01-01 00:00:00', '2100-01-01 00:00:00');");
            Assert.Equal("True", Ask("SetUserDevice;inbio;1;true;true;true;false;true;0;15"));
            // Reads the user rows straight from the device rather than through GetUsersOnDevice.
            Assert.Equal("1,Ana,1234,0,True,5551,,1", string.Join(",", Device("inbio").GetAllUserInfo(false, false, false).Rows[0].ItemArray));
            Assert.Equal(1, Count("EmployeesDevices WHERE idEmployees = 'e1' AND idDevices = 'inbio'"));
            // The schedule on tz1 gives the authorization timezone 3, and the last argument, 15,
            // becomes the door.
            Assert.Contains("\n1,3,15", InbioTable("inbio", "userauthorize"));
        }

        [Fact]
        public void SetVisitorDevice_SendsTheVisitorWithItsCard()
        {
            Start();
            Assert.Equal("True", Ask("SetVisitorDevice;inbio;900;false;true;false;false;true;0;0"));
            // Visitors are sent under their number, 900, with card 7771; the record keeps the
            // visitor id v1.
            Assert.StartsWith("900,Vera Vis,0,0,True,7771,", UsersOf("inbio"));
            Assert.Equal(1, Count("VisitorsDevices WHERE idVisitors = 'v1' AND idDevices = 'inbio'"));
        }

        [Fact]
        public void DeviceClockAccessPeriodsAndLog_AreSet()
        {
            Start();
            // The device clock starts in 2000, so the date check after SetDeviceTime can only pass
            // if the time was set.
            Assert.Contains("Time=2000-", Ask("ReadSystemInfo;inbio"));
            Assert.Equal("True", Ask("SetDeviceTime;inbio"));
            Assert.Contains($"Time={DateTime.Now:yyyy-MM-dd}", Ask("ReadSystemInfo;inbio"));

            Ask("SetAccessTime;inbio;2026-01-01 08:00;2026-01-01 12:00;2026-01-01 13:00;2026-01-01 17:00;2026-01-01 18:00;2026-01-01 19:00");
            // The six times pair into three periods written as HH:mm-HH:mm.
            Assert.Contains("AccessPeriods=08:00-12:00,13:00-17:00,18:00-19:00", Ask("ReadConfig;inbio"));

            Punch("inbio", 1, 1, 10);
            Assert.Equal("True", Ask("DelLog;inbio"));
            // After the punch the log holds a record, and DelLog brings Records back to 0.
            Assert.Contains("Records=0", Ask("ReadSystemInfo;inbio"));
        }

        [Fact]
        public void Schedules_SetTheDeviceTimeZoneAndTheUserTimeZones()
        {
            Start();
            Assert.Equal("True", Ask("SetSchedule;tm20;tz1"));
            Assert.Contains("TimeZones=3:1", Ask("ReadConfig;tm20"));
            // SetSchedule writes the device's time zone both to the device and to its Devices row.
            Assert.Equal("tz1", Scalar("SELECT idTimeZones FROM Devices WHERE idDevices = 'tm20'"));

            Ask("SetUserDevice;zk;1;true;true;false;false;true;0;0");
            Assert.Equal("inbio", Ask("SetUserSchedule;tz1;e1"));
            Assert.Contains("5551,3,", UsersOf("zk"));
            Assert.Contains("5551,3,", UsersOf("tm20"));

            // the restriction of the device taken first is not given to the next one
            string first = AcTrack.Devs.AllDevices.Keys.Cast<string>().First(k => k == "zk" || k == "tm20");
            // Chooses the device by the order AllDevices yields its keys, so the test holds
            // whichever of zk and tm20 comes first.
            Exec($"INSERT INTO DeviceRestrictTimezones VALUES ('{first}', 'tz2');");
            Ask("SetUserSchedule;tz1;e1");
            Assert.Contains("5551,4,", UsersOf(first));
            Assert.Contains("5551,3,", UsersOf(first == "zk" ? "tm20" : "zk"));
        }

        [Fact]
        public void GrantAccessDevice_OpensTheRelay()
        {
            Start();
            Assert.Equal("OK", Ask("GrantAccessDevice;inbio;2"));
            // The number after the device is the relay switched on.
            Assert.Contains("RelaysOn=2", Ask("ReadSystemInfo;inbio"));
        }

        [Fact]
        public void Punch_RegistersTheEmployeeVisitorOrUnknownMoviment()
        {
            Start();
            Punch("inbio", 1, 1, 10);
            // 4242 is no employee or visitor, so the moviment goes to the oidUnNecessaryIdentify
            // employee; 900 is visitor v1.
            Punch("inbio", 4242, 1, 10);
            Punch("inbio", 900, 1, 10);
            Assert.Equal(1, Count($"EmployeeMoviments WHERE idEmployees = 'e1' AND movType = '{Granted}' AND idDoors = 'door1'"));
            Assert.Equal(1, Count("EmployeeMovimentsLogs WHERE idEmployees = 'e1'"));
            Assert.Equal(1, Count($"EmployeeMoviments WHERE idEmployees = '{AccessLogic.Parameters.oidUnNecessaryIdentify}'"));
            Assert.Equal(1, Count($"VisitorMoviments WHERE idVisitors = 'v1' AND movType = '{Granted}'"));
            Assert.Equal(1, Count("VisitorMovimentsLogs WHERE idVisitors = 'v1'"));
        }

        [Fact]
        public void ReadedTagsManager_ReleasesTheTagAfterTheStandBy()
        {
            Start();
            ReadedTagsManager tags = new ReadedTagsManager(Device("inbio"), AcTrack);
            tags.StartManager();
            Assert.True(Device("inbio").PresentCard("T1"));
            tags.AddTagToRemove("T1");
            // While the tag waits in the manager the device refuses it; after the stand-by it is
            // accepted again.
            Assert.False(Device("inbio").PresentCard("T1"));
            Thread.Sleep(1500);
            Assert.True(Device("inbio").PresentCard("T1"));

            // tags added from several threads while the timer releases others all leave in turn
            Parallel.For(0, 4000, i => { Device("inbio").PresentCard("P" + i); tags.AddTagToRemove("P" + i); });
            Thread.Sleep(1500);
            Assert.True(Enumerable.Range(0, 4000).All(i => Device("inbio").PresentCard("P" + i)));

            // Runs the helper with tagReadingStandBy absent and reads back the bool it stored as
            // "result".
            Assert.False((bool)WithoutSettings(HoldsTheTagForTheDefaultStandBy, "tagReadingStandBy"));
        }

        static void HoldsTheTagForTheDefaultStandBy()
        {
            DeviceConnections.DeviceConnection device = new DeviceConnections.DeviceConnection { IdDevice = "tags", Ip = "localhost" };
            device.ConnectEthernet();
            ReadedTagsManager tags = new ReadedTagsManager(device, new AccessLogic.AccessTrack());
            tags.StartManager();
            device.PresentCard("T2");
            tags.AddTagToRemove("T2");
            // After 500 ms the tag must still be held under the default stand-by, so the stored
            // PresentCard result is false.
            Thread.Sleep(500);
            AppDomain.CurrentDomain.SetData("result", device.PresentCard("T2"));
        }

        [Fact]
        public void SirenePlayer_SwitchesTheRelayOnAndOff()
        {
            Start();
            SirenePlayer sirene = new SirenePlayer(4, Device("inbio"), 30, "inbio", AcTrack.AccessLogger);
            // Play(true) keeps relay 4 on until StopPlaying; Play(false) below switches it off on
            // its own within 1.3 seconds.
            sirene.Play(true);
            Thread.Sleep(400);
            Assert.Contains("RelaysOn=4", Ask("ReadSystemInfo;inbio"));
            sirene.StopPlaying();
            Thread.Sleep(600);
            Assert.DoesNotContain("RelaysOn=4", Ask("ReadSystemInfo;inbio"));

            sirene.Play(false);
            Assert.Contains("RelaysOn=4", Ask("ReadSystemInfo;inbio"));
            Thread.Sleep(1300);
            Assert.DoesNotContain("RelaysOn=4", Ask("ReadSystemInfo;inbio"));

            // Building with timeStopPlaying and timeOutPlaying absent must not throw, even with a
            // null device.
            WithoutSettings(BuildsWithTheDefaultTimes, "timeStopPlaying", "timeOutPlaying");
        }

        static void BuildsWithTheDefaultTimes()
        {
            new SirenePlayer(4, null, 30, "inbio", log4net.LogManager.GetLogger("tests"));
        }

        [Fact]
        public void LogFile_AppendsTheLine()
        {
            LogFile.PathWriteLog = Path.GetTempFileName();
            LogFile.AddToFile("first");
            LogFile.AddToFile("second");
            // Each AddToFile adds one line after the ones already there.
            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(LogFile.PathWriteLog));

            // a write that fails (a full or unseekable file) leaves the file free for the next one
            LogFile.PathWriteLog = "/dev/full";
            Assert.ThrowsAny<Exception>(() => LogFile.AddToFile("lost"));
            // Opening with FileShare.None fails while any handle to the file is still open, so
            // this shows the failed write let its handle go.
            new FileStream(LogFile.PathWriteLog, FileMode.Open, FileAccess.Write, FileShare.None).Dispose();
        }
    }
}
