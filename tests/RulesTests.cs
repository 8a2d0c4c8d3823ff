/*
 * Checks through xUnit the access decisions, error answers and import behaviour, each test calling
 * Start for a freshly seeded database and manager. Tests either punch a device object directly and
 * inspect stored rows, or send semicolon-separated requests over TCP and compare the answer text.
 */
using System;
using System.Data;
using System.Reflection;
using AccessLogic.AccessEntities;
using AccessTrackControlManager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on
    /// </summary>
    public class RulesTests : ProgramTest
    {
        /// <summary>
        /// Traced against the seed: employee 1 has access, so door 1 grants even at 20:00 and door
        /// 3 denies at 10:00; door 2 grants at 10:00 inside 08:00–18:00 and denies at 20:00;
        /// employee 2 has hasAccess 0 and is denied.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 20, true, Moviments.MovInfoString.AccessDoorGranted)]
        [InlineData(1, 3, 10, false, Moviments.MovInfoString.DoorAccessReason)]
        [InlineData(1, 2, 10, true, Moviments.MovInfoString.ScheduleGranted)]
        [InlineData(1, 2, 20, false, Moviments.MovInfoString.OutScheduleReason)]
        [InlineData(2, 2, 10, false, Moviments.MovInfoString.EmployeeLinkDesactive)]
        public void Punch_IsGrantedOrDeniedByTheDoorAndTheDeviceSchedule(int number, int door, int hour, bool granted, Moviments.MovInfoString info)
        {
            Start();
            Punch("inbio", number, door, hour);
            // Only one punch is made, so the first row is the only movement.
            Assert.Equal(granted ? Granted : Denied, Scalar("SELECT movType FROM EmployeeMoviments"));
            Assert.StartsWith(Moviments.GetMovInfoString(info), (string)Scalar("SELECT movInfo FROM EmployeeMoviments"));
        }

        [Fact]
        public void DeviceJobs_FailOnADeviceNotConnectedOrNotInTheList()
        {
            Start();
            // Failing jobs answer "False", or an empty string for jobs that return data.
            Assert.Equal("False", Ask("DeleteUsers;noip;1"));
            Assert.Equal("False", Ask("DeleteUsers;nothere;1"));
            Assert.Equal("False", Ask("SetUserDevice;noip;1;true;true;false;false;true;0;0"));
            Assert.Equal("", Ask("ReadSystemInfo;nothere"));
            Assert.Equal("", Ask("GetUsersOnDevice;noip;0"));
            // a device the manager doesn't know is answered as connected
            Assert.Equal("True", Ask("IsDeviceConnected;nothere"));
        }

        [Fact]
        public void SetSystemInfo_WithFewerThanEightValuesChangesNothing()
        {
            Start();
            // Only seven values follow the device id, one short of eight, so the answer is False
            // and no DeviceName reaches the config.
            Assert.Equal("False", Ask("SetSystemInfo;inbio;true;false;false;5;porta;10;4370"));
            Assert.DoesNotContain("DeviceName", Ask("ReadConfig;inbio"));
        }

        [Fact]
        public void GetMovimentsOffLineDevice_TwiceStoresEachRecordOnceAndKeepsTheLog()
        {
            Start();
            Punch("tm20", 1, 1, 8);
            Ask("GetMovimentsOffLineDevice;tm20");
            Punch("tm20", 2, 1, 9);
            // The second call answers both records joined by '|', yet the table keeps one row
            // each, and the device log keeps both because tm20 has deleteMovimentsAfterImport 0.
            Assert.Equal(2, Ask("GetMovimentsOffLineDevice;tm20").Split('|').Length);
            Assert.Equal(2, Count("MovimentsFromDevice WHERE idDevices = 'tm20'"));
            Assert.Equal(2, Device("tm20").GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows.Count);
        }

        [Fact]
        public void NewMoviments_TakeTheLanvotixNumberOneAboveTheDevices()
        {
            // Device number 0 on zk is expected to come out as enroll number 1, Ana's number in
            // Employees.
            Start("INSERT INTO Parameters VALUES (0, '00:00', 1, 0);");
            Punch("zk", 0, 1, 8);
            DataTable log = Device("zk").GetGeneralLogData(false, DateTime.Now, DateTime.Now);
            // GetNewMovsOnly is private, so it is reached by reflection; renaming it makes
            // GetMethod answer null and the test fail when it runs.
            DataTable movs = (DataTable)typeof(AccessControlManager).GetMethod("GetNewMovsOnly", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Manager, new object[] { log });
            Assert.Equal("1,Ana", movs.Rows[0]["dwEnrollNumber"] + "," + movs.Rows[0]["nameEmployee"]);
        }

        [Fact]
        public void Requests_AnswerAnErrorForAnUnknownNameOrBadArgumentsAndGoOn()
        {
            Start();
            // One connection is kept for every request so the final check shows it still serves
            // after errors.
            using (Client client = new Client(Port))
            {
                Assert.StartsWith("ERROR", client.Ask("Nothing;1"));
                Assert.StartsWith("ERROR", client.Ask("DeleteUsers;inbio"));
                Assert.StartsWith("ERROR", client.Ask("DeleteUsers;inbio;one"));
                // This error text names the job before the colon.
                Assert.StartsWith("ERROR SetSchedule: ", client.Ask("SetSchedule;nosuch;tz1"));
                Assert.Equal("True", client.Ask("IsDeviceConnected;inbio"));
            }
        }
    }
}
