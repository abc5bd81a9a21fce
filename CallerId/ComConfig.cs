/*
 * Holds serial port settings as plain fields, with the enum-type settings kept as their names in
 * strings, and moves them between the application's saved settings and the UI. LoadCurrentSettings
 * starts from the saved values, and GetDefault starts from a fresh SerialPort's defaults. Both
 * then ask PortDetector for the port list and may swap in the first detected name that begins with
 * "COM". Save writes the six settings back and persists them; the detected port list is not
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace CallerId
{
    public class ComConfig
    {
        public string PortName;
        public int BaudRate;
        public string Parity;
        public int DataBits;
        public string StopBits;
        public string Handshake;

        /// <summary>
        /// Port names from PortDetector, used to fill the UI list; the constructor makes it an
        /// empty list, so it is still a list when detection throws.
        /// </summary>
        public List<string> availPorts;

        public ComConfig()
        {
            availPorts = new List<string>();
        }

        public static ComConfig LoadCurrentSettings()
        {
            var settings = new ComConfig()
            {
                PortName = Properties.Settings.Default.PortName,
                BaudRate = Properties.Settings.Default.BaudRate,
                Parity = Properties.Settings.Default.Parity,
                DataBits = Properties.Settings.Default.DataBits,
                StopBits = Properties.Settings.Default.StopBits,
                Handshake = Properties.Settings.Default.Handshake,
            };

            try
            {
                settings.availPorts = PortDetector.GetModemPorts();
                if (settings.availPorts.Count > 0)
                {
                    var found = false;
                    foreach (var availPortName in settings.availPorts)
                    {
                        // string.Equals here is an ordinal, case-sensitive match, so a saved
                        // "com3" does not match a detected "COM3".
                        if (availPortName.Equals(settings.PortName))
                        {
                            found = true;
                            break;
                        }
                    }
                    // When the saved port is not among the detected ones, the first detected name
                    // starting with "COM" replaces it; if no name qualifies, the saved name is
                    // kept.
                    if (!found)
                    {
                        foreach (var portname in settings.availPorts)
                        {
                            if(portname != null && portname.StartsWith("COM"))
                            {
                                settings.PortName = portname;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Detection failures only reach the console; the saved values copied above are
                // still returned.
                Console.WriteLine("Failed loading default configuration {0}", e.Message);
            }

            return settings;
        }

        public void Save()
        {
            Properties.Settings.Default.PortName = this.PortName;
            Properties.Settings.Default.BaudRate = this.BaudRate;
            Properties.Settings.Default.Parity = this.Parity;
            Properties.Settings.Default.DataBits = this.DataBits;
            Properties.Settings.Default.StopBits = this.StopBits;
            Properties.Settings.Default.Handshake = this.Handshake;

            Properties.Settings.Default.Save();
        }

        public static ComConfig GetDefault()
        {
            var config = new ComConfig();

            // An unopened SerialPort is created only to read the framework's default settings; the
            // enums are stored via ToString so they match the names the UI lists.
            var serPort = new SerialPort();

            config.PortName = serPort.PortName;
            config.BaudRate = serPort.BaudRate;
            config.Parity = serPort.Parity.ToString();
            config.DataBits = serPort.DataBits;
            config.StopBits = serPort.StopBits.ToString();
            config.Handshake = serPort.Handshake.ToString();

            try
            {
                config.availPorts = PortDetector.GetModemPorts();
                if (config.availPorts.Count > 0)
                {
                    foreach (var portname in config.availPorts)
                    {
                        if (portname != null && portname.StartsWith("COM"))
                        {
                            config.PortName = portname;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed loading default configuration {0}", e.Message);
            }

            return config;
        }
    }
}
