/*
 * Binds six combo boxes to a ComConfig in both directions. SetupSelections fills each box with its
 * choices and marks the configured value, running each step on the box's UI thread. GetComConfig
 * reads the boxes' text back, falling back field by field to ComConfig.GetDefault when a box is
 * empty. The setup methods append a configured non-null value that is missing from the standard
 * choices, so a saved setting can still be shown.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Forms;

namespace CallerId
{
    class ComConfigUI
    {
        SimpleLogger simpleLogger;

        ComboBox cbPortNames;
        ComboBox cbBaudRates;
        ComboBox cbParities;
        ComboBox cbDataBits;
        ComboBox cbStopBits;
        ComboBox cbHandshakes;

        public ComConfigUI(SimpleLogger simpleLogger, 
                           ComboBox cbPortNames,
                           ComboBox cbBaudRates,
                           ComboBox cbParities,
                           ComboBox cbDataBits,
                           ComboBox cbStopBits,
                           ComboBox cbHandshakes)
        {
            this.simpleLogger = simpleLogger;

            this.cbPortNames = cbPortNames;
            this.cbBaudRates = cbBaudRates;
            this.cbParities = cbParities;
            this.cbDataBits = cbDataBits;
            this.cbStopBits = cbStopBits;
            this.cbHandshakes = cbHandshakes;
        }

        public void SetupSelections(ComConfig comConfig)
        {
            // UIThread queues each step with BeginInvoke when called off the UI thread, so this
            // method can return before any box is filled.
            cbPortNames.UIThread(() =>
            {
                this.SetupPortNames(comConfig.availPorts, comConfig.PortName);
            });
            cbBaudRates.UIThread(() =>
            {
                this.SetupPortBaudRates(comConfig.BaudRate);
            });
            cbParities.UIThread(() =>
            {
                this.SetupPortParities(comConfig.Parity);
            });
            cbDataBits.UIThread(() =>
            {
                this.SetupPortDataBits(comConfig.DataBits);
            });
            cbStopBits.UIThread(() =>
            {
                this.SetupPortStopBits(comConfig.StopBits);
            });
            cbHandshakes.UIThread(() =>
            {
                this.SetupPortHandshakes(comConfig.Handshake);
            });

        }

        public ComConfig GetComConfig()
        {
            // The defaults are built even when every box has text, and building them reruns port
            // detection on each call.
            var defaultConfig = ComConfig.GetDefault();

            // The returned config keeps the constructor's empty port list.
            return new ComConfig()
                {
                    PortName = this.GetPortName(defaultConfig.PortName),
                    BaudRate = this.GetPortBaudRate(defaultConfig.BaudRate),
                    Parity = this.GetPortParity(defaultConfig.Parity),
                    DataBits = this.GetPortDataBits(defaultConfig.DataBits),
                    StopBits = this.GetPortStopBits(defaultConfig.StopBits),
                    Handshake = this.GetPortHandshake(defaultConfig.Handshake),
                };
        }

        private string GetPortName(string defaultPortName)
        {
            // Text is read rather than SelectedItem, so whatever the box shows is used; only empty
            // text falls back to the default.
            var selection = this.cbPortNames.Text;
            if (selection == null || selection.Length == 0)
            {
                return defaultPortName;
            }

            return selection;
        }

        private void SetupPortNames(List<string> availPorts, string selectedName)
		{
            List<string> names = new List<string>();

            foreach (string s in availPorts)
                names.Add(s);

            // The count is logged before the saved name is appended, so it counts detected ports
            // only.
            simpleLogger.LogMessage(string.Format("Ports found:   {0}", names.Count));

            // Appending a saved port that is not currently detected keeps it visible and
            // selectable.
            if (selectedName != null && names.IndexOf(selectedName) < 0)
                names.Add(selectedName);

            cbPortNames.Items.Clear();
            foreach (string s in names)
                cbPortNames.Items.Add(s);

            if (selectedName != null && names.IndexOf(selectedName) >= 0)
                cbPortNames.SelectedIndex = names.IndexOf(selectedName);

		}

        private int GetPortBaudRate(int defaultPortBaudRate)
        {
            var selection = this.cbBaudRates.Text;
            if (selection == null || selection.Length == 0)
            {
                selection = defaultPortBaudRate.ToString();
            }

            // int.Parse throws FormatException on non-numeric box text, which makes GetComConfig
            // throw; for example, empty text with a default of 9600 parses "9600" to 9600.
            return int.Parse(selection);
        }

        private void SetupPortBaudRates(int selectedPortBaudRate)
		{
			List<String> baudrates = new List<string>();

			// NOTE - The user isn't tied to any of these selections
			baudrates.Add("1200");
            baudrates.Add("57600");
			baudrates.Add("9600");
			baudrates.Add("115200");

			// A rate outside the four standard ones is appended; for example, 19200 lands at index
			// 4 and is then selected below.
			if (baudrates.IndexOf(selectedPortBaudRate.ToString()) < 0)
				baudrates.Add(selectedPortBaudRate.ToString());

			cbBaudRates.Items.Clear();
			foreach (string s in baudrates)
				cbBaudRates.Items.Add(s);

			// For 1200 the index is 0, which fails this test, but the fallback below selects index
			// 0 anyway.
			if (baudrates.IndexOf(selectedPortBaudRate.ToString()) > 0)
				cbBaudRates.SelectedIndex = baudrates.IndexOf(selectedPortBaudRate.ToString());
			else if (baudrates.Count > 0)
				cbBaudRates.SelectedIndex = 0;
		}

        private string GetPortParity(string defaultPortParity)
        {
            // The parity name is returned as typed; it is not checked against the Parity enum
            // here.
            var selection = this.cbParities.Text;
            if (selection == null || selection.Length == 0)
            {
                selection = defaultPortParity;
            }

            return selection;
        }

        private void SetupPortParities(string selectedPortParity)
		{
			List<String> parities = new List<String>();
			// Enum.GetNames yields the Parity names, which match the strings ComConfig stores via
			// ToString, so saved values are found without being appended.
			foreach (var s in Enum.GetNames(typeof(Parity)))
				parities.Add(s);

			if (selectedPortParity != null && parities.IndexOf(selectedPortParity) < 0)
				parities.Add(selectedPortParity);

			cbParities.Items.Clear();
			foreach (string p in parities)
				cbParities.Items.Add(p);

			if (selectedPortParity != null)
			{
				if (parities.IndexOf(selectedPortParity) > 0)
				{
					cbParities.SelectedIndex = parities.IndexOf(selectedPortParity);
					return;
				}
				Console.WriteLine();
			}
			if (parities.Count > 0)
			{
				cbParities.SelectedIndex = 0;
			}
		}

        private int GetPortDataBits(int defaultPortDataBits)
        {
            var selection = this.cbDataBits.Text;
            if (selection == null || selection.Length == 0)
            {
                selection = defaultPortDataBits.ToString();
            }

            return int.Parse(selection);
        }

        private void SetupPortDataBits(int selectedPortDataBits)
		{
			cbDataBits.Items.Clear();
			// Data bits get no standard list; the box holds only the configured value, which is
			// selected.
			cbDataBits.Items.Add(selectedPortDataBits.ToString());
			cbDataBits.SelectedIndex = 0;
		}

        private string GetPortStopBits(string defaultPortStopBits)
        {
            var selection = this.cbStopBits.Text;
            if (selection == null || selection.Length == 0)
            {
                selection = defaultPortStopBits;
            }

            return selection;
        }

        private void SetupPortStopBits(string selectedPortStopBits)
		{
			List<String> bits = new List<String>();

			foreach (var s in Enum.GetNames(typeof(StopBits)))
				bits.Add(s);

			// A configured name that is not a StopBits member is appended so it can still be
			// shown.
			if (selectedPortStopBits != null && bits.IndexOf(selectedPortStopBits) < 0)
				bits.Add(selectedPortStopBits);

			cbStopBits.Items.Clear();
			foreach (string s in bits)
				cbStopBits.Items.Add(s);

			if (selectedPortStopBits != null && bits.IndexOf(selectedPortStopBits) > 0)
				cbStopBits.SelectedIndex = bits.IndexOf(selectedPortStopBits);
		}

        private string GetPortHandshake(string defaultPortHandshake)
        {
            var selection = this.cbHandshakes.Text;
            if (selection == null || selection.Length == 0)
            {
                selection = defaultPortHandshake;
            }

            return selection;
        }

        private void SetupPortHandshakes(string selectedPortHandshake)
		{
			List<String> handshakes = new List<String>();
			foreach (var s in Enum.GetNames(typeof(Handshake)))
				handshakes.Add(s);

			if (selectedPortHandshake != null && handshakes.IndexOf(selectedPortHandshake) < 0)
				handshakes.Add(selectedPortHandshake);

			cbHandshakes.Items.Clear();
			foreach (string s in handshakes)
				cbHandshakes.Items.Add(s);

			// Any listed setting, including the one at index 0, is selected; a null setting leaves
			// no item selected.
			if (selectedPortHandshake != null && handshakes.IndexOf(selectedPortHandshake) >= 0)
				cbHandshakes.SelectedIndex = handshakes.IndexOf(selectedPortHandshake);
		}

	}
}
