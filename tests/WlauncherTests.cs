using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// wlauncher run as a program from an installed layout, with its own registry (Mono's, in
    /// MONO_REGISTRY_PATH), user settings (HOME) and event log.
    /// </summary>
    public class WlauncherTests
    {
        private const string BrowserKey = @"HKEY_CLASSES_ROOT\ChromeHTML\shell\open\command";
        private readonly string folder = Programs.NewFolder();
        private readonly string launcher;
        private readonly string registryTool;
        private readonly Dictionary<string, string> environment;

        public WlauncherTests()
        {
            launcher = Path.Combine(folder, "app", "wlauncher", "wlauncher.exe");
            Programs.CopyFolder(Path.GetDirectoryName(Programs.Exe("wlauncher", "wlauncher")), Path.GetDirectoryName(launcher));
            registryTool = Path.Combine(folder, "registry.exe");
            Programs.Compile("class P { static void Main(string[] a) { if (a.Length > 1) Microsoft.Win32.Registry.SetValue(a[0], \"\", a[1]);"
                + " else System.Console.Write(Microsoft.Win32.Registry.GetValue(a[0], null, null)); } }", registryTool);
            environment = new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(folder, "registry") },
                { "HOME", Path.Combine(folder, "home") },
                { "MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog") },
            };
        }

        private string Registry(params string[] arguments)
        {
            return Programs.Run(registryTool, string.Join(" ", arguments.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")), environment).Output;
        }

        private string RegisterRecordingBrowser()
        {
            string record = Path.Combine(folder, "browser-args.txt");
            string browser = Path.Combine(folder, "browser", "chrome.exe");
            Programs.CompileRecorder(browser, record);
            Registry(BrowserKey, "\"" + browser + "\" --single-argument %1");
            return record;
        }

        private long Launch()
        {
            var watch = Stopwatch.StartNew();
            var result = Programs.Run(launcher, "", environment);
            Assert.True(result.ExitCode == 0, result.Output);
            return watch.ElapsedMilliseconds;
        }

        private string[] EventLogEntries()
        {
            return Directory.GetFiles(Path.Combine(folder, "eventlog", "Application"), "*.log");
        }

        [Fact]
        public void LaunchesTheBrowserInAppModeAndLogsAtMostOnceAMinute()
        {
            string record = RegisterRecordingBrowser();

            Launch();

            Programs.WaitFor(() => File.Exists(record));
            Assert.Equal(new[] { "--disable-session-crashed-bubble", "--app=https://www.torvibex.example/apps/" }, File.ReadAllLines(record));
            Assert.Single(EventLogEntries());
            Assert.Contains("Torvibex Launcher is starting Torvibex POS", File.ReadAllText(EventLogEntries()[0]));
            string settings = Directory.GetFiles(Path.Combine(folder, "home"), "user.config", SearchOption.AllDirectories)[0];
            Assert.Contains("LastStartTimeSignal", File.ReadAllText(settings));

            File.Delete(record);
            Launch();

            Programs.WaitFor(() => File.Exists(record));
            Assert.Single(EventLogEntries());
        }

        [Theory]
        [InlineData("set SHARE_MODE=", false)]
        [InlineData("set SHARE_MODE=OFF", false)]
        [InlineData("set SHARE_MODE=ON", true)]
        public void AFirstStartWaitsTenSecondsOnlyWhileTheNetworkShareIsActive(string shareMode, bool waits)
        {
            RegisterRecordingBrowser();
            string shareConfig = Path.Combine(folder, "app", "share-network", "share-config.bat");
            Directory.CreateDirectory(Path.GetDirectoryName(shareConfig));
            File.WriteAllLines(shareConfig, new[] { "@echo off", shareMode });

            long elapsed = Launch();

            Assert.True(waits ? elapsed >= 10000 : elapsed < 8000, elapsed + " ms");
        }

        [Fact]
        public void InstallsTheBrowserFromTheRemoteFolderWhenNoneIsRegistered()
        {
            var listener = new HttpListener();
            int port = new System.Random().Next(30000, 60000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serving = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] installer = File.ReadAllBytes(Path.Combine(Programs.Root, "build", "ChromeSetup", context.Request.Url.AbsolutePath.TrimStart('/')));
                context.Response.OutputStream.Write(installer, 0, installer.Length);
                context.Response.Close();
            });
            string config = launcher + ".config";
            File.WriteAllText(config, File.ReadAllText(config).Replace("</configuration>",
                "<appSettings><add key=\"RemoteFolderUrl\" value=\"http://127.0.0.1:" + port + "\" /></appSettings></configuration>"));

            using (Process process = Programs.Start(launcher, "", environment))
            {
                // The message that the browser will be installed is answered as a person would.
                var answer = Process.Start(new ProcessStartInfo("bash", "-c \"xdotool search --sync --name '^Information$' windowfocus --sync key Return\"")
                {
                    UseShellExecute = false,
                });
                Assert.True(answer.WaitForExit(30000), "no message box");
                serving.Wait(30000);
                Assert.True(process.WaitForExit(60000), "wlauncher still runs");
            }
            listener.Close();

            Assert.True(File.Exists(Path.Combine(folder, "app", "wlauncher", "ChromeStandaloneSetup64.exe")));
            Assert.Equal("\"" + Path.Combine(Programs.Root, "stubs", "chrome", "chrome") + "\" --single-argument %1", Registry(BrowserKey));
        }
    }
}
