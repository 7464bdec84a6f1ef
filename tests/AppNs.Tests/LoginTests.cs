/*
 * Tests the login path against real PostgreSQL databases. A right password registers the client
 * and writes the login settings; a wrong one ends with an SQL error and registers nothing. A
 * theory checks how LoginInfo splits the server input into TM and RB machine and server names.
 */
using AppNs.TmServices;
using Xunit;

namespace AppNs.Tests
{
    public class LoginTests
    {
        [Fact]
        public void Login_RightPassword_RegistersAndSavesSettings()
        {
            var dbName = TestDb.Create();
            try
            {
                // TestApp.Login throws with the dialog's error text if the login does not finish.
                var infr = TestApp.Login(dbName);
                Assert.True(infr.TmCid > 0);
                Assert.True(infr.LoginInfo.IsLoginDone);
                Assert.Equal(dbName, infr.LoginInfo.SqlDbname);
                Assert.Equal("cim", infr.LoginInfo.SqlUser);
                Assert.Equal(".", infr.ServerIdentity);
                Assert.Equal("TMS", infr.TmsName);

                // The settings are read back from storage, showing the login wrote them.
                var saved = LoginSettingsDto.Read();
                Assert.Equal(".", saved.MainServerInput);
                Assert.Equal("cim", saved.User);
                Assert.Equal("cim", saved.SqlUser);
                Assert.Equal(dbName, saved.SqlDbname);
            }
            finally
            {
                TestDb.Drop(dbName);
            }
        }

        [Fact]
        public void Login_WrongPassword_EndsInSqlFailureAndRegistersNothing()
        {
            var infr = new AppInfrastructure();
            // The dialog stays open after OK with its error, and the helper cancels it and returns
            // that text.
            var error = TestApp.RunLogin(infr, "oik_wrong_password", "wrong");

            Assert.StartsWith("Нет соединения с базой SQL", error);
            Assert.Equal(0, infr.TmCid);
            Assert.False(infr.LoginInfo.IsLoginDone);
            // The failed name must not replace the saved database name.
            Assert.NotEqual("oik_wrong_password", LoginSettingsDto.Read().SqlDbname);
        }

        /// <summary>
        /// Input is one or two comma-separated machine\server entries. A missing TM server name
        /// becomes TMS, and a missing RB entry becomes RBS on the TM machine. In the first row,
        /// host2\TM1 gives the TM pair and host1\RB1 the RB pair.
        /// </summary>
        [Theory]
        [InlineData("host1\\RB1,host2\\TM1", "host2", "TM1", "host1", "RB1")]
        [InlineData("host\\TM1", "host", "TM1", "host", "RBS")]
        [InlineData("host", "host", "TMS", "host", "RBS")]
        [InlineData(".", ".", "TMS", ".", "RBS")]
        public void LoginInfo_ServerInputForms(string input, string machineTms, string tms, string machineRbs, string rbs)
        {
            var info = new LoginInfo("CIMGEN") { MainServerInput = input };
            Assert.Equal(machineTms, info.MainMachineTms);
            Assert.Equal(tms, info.MainTms);
            Assert.Equal(machineRbs, info.MainMachineRbs);
            Assert.Equal(rbs, info.MainRbs);
        }
    }
}
