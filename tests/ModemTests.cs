using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CallerId;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CallerId's Modem against the stand-in modem (stubs/modem); the test host runs with
    /// stubs/modem's ioctl library preloaded, as the README's test command does.
    /// </summary>
    public class ModemTests : IDisposable
    {
        private readonly string folder = Programs.NewFolder();
        private readonly string port;
        private readonly ComConfig config;
        private readonly Process modemLine;
        private readonly List<(string Name, string Phone)> calls = new List<(string, string)>();
        private readonly List<bool> statuses = new List<bool>();

        public ModemTests()
        {
            port = Path.Combine(folder, "COM3");
            config = new ComConfig { PortName = port, BaudRate = 9600, Parity = "None", DataBits = 8, StopBits = "One", Handshake = "None" };
            modemLine = Script("modem", "\"" + port + "\"");
            Programs.WaitFor(() => File.Exists(port));
        }

        private Process Script(string name, string arguments)
        {
            var startInfo = new ProcessStartInfo("bash", "\"" + Path.Combine(Programs.Root, "stubs", "modem", name) + "\" " + arguments)
            {
                UseShellExecute = false,
            };
            startInfo.EnvironmentVariables["MODEM_DIR"] = folder;
            return Process.Start(startInfo);
        }

        private void Ring(string name, string number)
        {
            using (Process ring = Script("ring", "\"" + name + "\" \"" + number + "\""))
            {
                ring.WaitForExit();
            }
        }

        private string Received()
        {
            return File.ReadAllText(Path.Combine(folder, "received.log"));
        }

        [Fact]
        public void ListensForCallsUntilThePortIsClosed()
        {
            var modem = new Modem(new SimpleLogger(() => false, new TextBox()), working => statuses.Add(working),
                call => { lock (calls) { calls.Add((call.Name, call.Phone)); } }, () => false);

            Assert.NotNull(modem.StartPort(false, config));
            Programs.WaitFor(() => Received() == "AT\nAT+VCID=1\n");
            Assert.Equal(new[] { true }, statuses);

            Ring("Ann Smith", "555-0101");
            Programs.WaitFor(() => calls.Count == 1);
            Ring("", "555-0202");
            Ring("Bob", "555-0303");
            Programs.WaitFor(() => calls.Count == 3);
            Assert.Equal(new[] { ("Ann Smith", "555-0101"), (null, "555-0202"), ("Bob", "555-0303") }, calls);

            Assert.True(modem.SendMessage("ATI3\r"));
            Programs.WaitFor(() => Received().EndsWith("ATI3\n"));

            // Off this thread: the TextBox gave it a Windows Forms context with no message loop to
            // run ClosePort's continuation, which the program's window has.
            System.Threading.Tasks.Task.Run(() => modem.ClosePort(false)).Wait();
            Assert.Equal(new[] { true, false }, statuses);
            Ring("Carol", "555-0404");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(3, calls.Count);
            Assert.False(modem.SendMessage("AT\r"));
        }

        [Fact]
        public void APortThatFailsUnderTheReadingLoopEndsTheListening()
        {
            var modem = new Modem(new SimpleLogger(() => false, new TextBox()), working => statuses.Add(working), call => { }, () => false);

            // Every read of a closed port throws, as of a modem that was unplugged.
            modem.StartPort(false, config).Close();

            Programs.WaitFor(() => statuses.Count == 2);
            Assert.Equal(new[] { true, false }, statuses);
        }

        public void Dispose()
        {
            modemLine.Kill();
        }
    }

    public class PortDetectionTests : IDisposable
    {
        private readonly string table = Path.Combine(Programs.NewFolder(), "devices.txt");

        public PortDetectionTests()
        {
            Environment.SetEnvironmentVariable("WMI_DEVICE_TABLE", table);
        }

        private void Declare(params string[] devices)
        {
            File.WriteAllLines(table, devices);
        }

        [Fact]
        public void ModemPortsAreSerialPortsOfAModem()
        {
            Declare("Win32_POTSModem|MODEM0|USB\\MODEM\\1|Modem", "Win32_SerialPort|COM1|ACPI\\PNP0501\\1|Port",
                "Win32_SerialPort|COM3|USB\\MODEM\\1|Modem port", "Win32_SerialPort|COM4|USB\\MODEM\\1|Modem port");

            Assert.Equal(new[] { "COM3", "COM4" }, PortDetector.GetModemPorts());
        }

        [Fact]
        public void ASavedPortThatIsNotDetectedGivesWayToTheFirstComPort()
        {
            Declare("Win32_POTSModem|MODEM0|USB\\MODEM\\1|Modem", "Win32_SerialPort|COM3|USB\\MODEM\\1|Modem port",
                "Win32_SerialPort|COM4|USB\\MODEM\\1|Modem port");
            CallerId.Properties.Settings.Default.PortName = "COM4";
            Assert.Equal("COM4", ComConfig.LoadCurrentSettings().PortName);

            CallerId.Properties.Settings.Default.PortName = "COM9";
            Assert.Equal("COM3", ComConfig.LoadCurrentSettings().PortName);

            Declare("Win32_POTSModem|MODEM0|USB\\MODEM\\1|Modem", "Win32_SerialPort|/dev/ttyACM0|USB\\MODEM\\1|Modem port");
            ComConfig noComPort = ComConfig.LoadCurrentSettings();
            Assert.Equal("COM9", noComPort.PortName);
            Assert.Equal(new[] { "/dev/ttyACM0" }, noComPort.availPorts);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_DEVICE_TABLE", null);
            CallerId.Properties.Settings.Default.Reload();
        }
    }
}
