using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The wshortcut in the wshortcut folder, which starts a program or URL.</summary>
    public class WshortcutTests
    {
        private static readonly string Wshortcut = Programs.Exe("wshortcut", "wshortcut");

        [Fact]
        public void NoArgumentGivesTheUsageAndExitCodeOne()
        {
            var result = Programs.Run(Wshortcut, "");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Required arguments: <program path>", result.Output);
        }

        [Fact]
        public void StartsTheProgramWithEachArgumentQuoted()
        {
            string folder = Programs.NewFolder();
            string record = Path.Combine(folder, "args.txt");
            string program = Path.Combine(folder, "program.exe");
            Programs.CompileRecorder(program, record);

            var result = Programs.Run(Wshortcut, "\"" + program + "\" \"a b\" c");

            Assert.Equal(0, result.ExitCode);
            Programs.WaitFor(() => File.Exists(record) && File.ReadAllLines(record).Length == 2);
            Assert.Equal(new[] { "a b", "c" }, File.ReadAllLines(record));
        }
    }
}

namespace Tests
{
    /// <summary>The wshortcut in wshortcut-link, which creates a .lnk in a special folder.</summary>
    public class WshortcutLinkTests
    {
        private static readonly string Wshortcut = Programs.Exe("wshortcut-link", "wshortcut");

        [Fact]
        public void WritesTheShortcutIntoTheDesktopFolderCreatingIt()
        {
            string home = Programs.NewFolder();
            string folder = Path.Combine(home, "apps", "wlauncher");

            var result = Programs.Run(Wshortcut, "25 POS wlauncher.exe \"" + folder + "\" --kiosk \"a b\"",
                new System.Collections.Generic.Dictionary<string, string> { { "HOME", home } });

            Assert.True(result.ExitCode == 0, result.Output);
            Assert.Equal(new[]
            {
                "TargetPath=" + Path.Combine(folder, "wlauncher.exe"),
                "WorkingDirectory=" + folder,
                "IconLocation=" + Path.Combine(folder, "wlauncher.exe"),
                "Arguments= \"--kiosk\" \"a b\"",
                "Description=",
            }, File.ReadAllLines(Path.Combine(home, "Desktop", "POS.lnk")));
        }

        [Fact]
        public void FewerThanFourArgumentsGiveTheUsageAndExitCodeOne()
        {
            var result = Programs.Run(Wshortcut, "25 POS wlauncher.exe");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Required arguments: <folder-id> <link name> <exe name> <folder path>", result.Output);
        }

        [Fact]
        public void AFolderIdThatIsNotANumberPrintsTheExceptionChainAndExitCodeOne()
        {
            var result = Programs.Run(Wshortcut, "desktop POS wlauncher.exe /opt/app");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Input string was not in a correct format." + Environment.NewLine + "mscorlib" + Environment.NewLine, result.Output);
            Assert.Contains("at wshortcut.Program.CreateShortcutForAllUsers", result.Output);
        }
    }
}
