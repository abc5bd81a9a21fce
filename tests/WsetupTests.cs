using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class WsetupTests
    {
        [Fact]
        public void StartsTheLauncherFromTheSiblingFolderAndCreatesTheEventSource()
        {
            string installed = Programs.NewFolder();
            string eventLog = Path.Combine(installed, "eventlog");
            string record = Path.Combine(installed, "launcher-started.txt");
            Programs.CopyFolder(Path.GetDirectoryName(Programs.Exe("wsetup", "wsetup")), Path.Combine(installed, "wsetup"));
            Programs.CompileRecorder(Path.Combine(installed, "wlauncher", "wlauncher.exe"), record);

            var result = Programs.Run(Path.Combine(installed, "wsetup", "wsetup.exe"), "",
                new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + eventLog } });

            Assert.True(result.ExitCode == 0, result.Output);
            Programs.WaitFor(() => File.Exists(record));
            Assert.True(Directory.Exists(Path.Combine(eventLog, "Application", "Torvibex")), result.Output);
        }
    }
}
