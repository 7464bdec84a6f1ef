/*
 * Checks how CommandLineArgs.Prepare reads the command line. Positional server, user and password
 * can have switches mixed in. An underscore first marks a child process, which also takes a backup
 * server, and /H asks for help.
 */
using AppNs;
using Xunit;

namespace AppNs.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void CommandLineArgs_PositionalChildProcessAndSwitches()
        {
            // The /dev switch takes no positional slot, so user and pwd still fill the user and
            // password.
            var a = CommandLineArgs.Prepare(new[] { "host\\TMS", "/dev", "user", "pwd", "extra" });
            Assert.Equal("host\\TMS", a.MainServerInput);
            Assert.Equal("user", a.CfsUser);
            Assert.Equal("pwd", a.CfsPassword);
            Assert.Null(a.BackupServerInput);
            Assert.True(a.IsDeveloperMode);
            Assert.False(a.IsSlaveProcess);
            Assert.False(a.IsHelp);

            var s = CommandLineArgs.Prepare(new[] { "_", "main", "backup", "u", "p" });
            Assert.True(s.IsSlaveProcess);
            Assert.Equal("main", s.MainServerInput);
            Assert.Equal("backup", s.BackupServerInput);
            Assert.Equal("u", s.CfsUser);
            Assert.Equal("p", s.CfsPassword);

            // With /H alone no server is read.
            var h = CommandLineArgs.Prepare(new[] { "/H" });
            Assert.True(h.IsHelp);
            Assert.Null(h.MainServerInput);
            // With no arguments developer mode stays off.
            Assert.False(CommandLineArgs.Prepare(new string[0]).IsDeveloperMode);
        }
    }
}
