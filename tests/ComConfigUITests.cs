using System.Windows.Forms;
using CallerId;
using Xunit;

namespace Tests
{
    public class ComConfigUITests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets fresh boxes. Box 0 holds the
        /// port, box 1 the baud rate.
        /// </summary>
        private readonly ComboBox[] boxes = { new ComboBox(), new ComboBox(), new ComboBox(), new ComboBox(), new ComboBox(), new ComboBox() };
        private readonly ComConfigUI ui;

        public ComConfigUITests()
        {
            ui = new ComConfigUI(new SimpleLogger(() => true, new TextBox()), boxes[0], boxes[1], boxes[2], boxes[3], boxes[4], boxes[5]);
        }

        [Fact]
        public void SelectionsGiveTheSameSettingsBackWithASavedBaudRateAdded()
        {
            var saved = new ComConfig { PortName = "COM7", BaudRate = 19200, Parity = "Even", DataBits = 7, StopBits = "Two", Handshake = "XOnXOff" };
            saved.availPorts.Add("COM3");

            ui.SetupSelections(saved);
            ComConfig got = ui.GetComConfig();

            Assert.Equal(new[] { "COM3", "COM7" }, ItemsOf(boxes[0]));
            // 19200 is not a listed rate, so the saved one is added after the four listed ones.
            Assert.Equal(new[] { "1200", "57600", "9600", "115200", "19200" }, ItemsOf(boxes[1]));
            Assert.Equal(("COM7", 19200, "Even", 7, "Two", "XOnXOff"),
                (got.PortName, got.BaudRate, got.Parity, got.DataBits, got.StopBits, got.Handshake));
        }

        [Fact]
        public void EmptyBoxesFallBackToTheDefaults()
        {
            // Nothing is selected, so every field falls back to a default.
            ComConfig got = ui.GetComConfig();
            ComConfig defaults = ComConfig.GetDefault();

            Assert.Equal((defaults.PortName, 9600, "None", 8, "One", "None"),
                (got.PortName, got.BaudRate, got.Parity, got.DataBits, got.StopBits, got.Handshake));
        }

        [Fact]
        public void ABaudRateThatIsNotANumberThrowsFormatException()
        {
            // These are letters O, not zeros: a bad number throws rather than falling back.
            boxes[1].Text = "96OO";
            Assert.Throws<System.FormatException>(() => ui.GetComConfig());
        }

        private static string[] ItemsOf(ComboBox box)
        {
            var items = new string[box.Items.Count];
            box.Items.CopyTo(items, 0);
            return items;
        }
    }
}
