using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>The 003 wshortcut, which starts a program or URL.</summary>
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
