/*
 * Lists the serial ports that belong to modems. It queries WMI twice, once for modems and once for
 * serial ports, and keeps each port whose PNPDeviceID equals a modem's.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace CallerId
{

    class PortDetector
    {
        public static List<USBDeviceInfo> GetDevices(String typeName)
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();
            ManagementObjectCollection collection;

            // typeName is a WMI class name placed straight into the query; each result row becomes
            // a USBDeviceInfo holding its DeviceID, PNPDeviceID and Description.
            using (var searcher = new ManagementObjectSearcher("Select * From " + typeName))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description")
                    ));
            }

            collection.Dispose();
            return devices;
        }

        public static List<String> GetModemPorts()
        {
            List<USBDeviceInfo> modems = GetDevices("Win32_POTSModem");
            List<USBDeviceInfo> ports = GetDevices("Win32_SerialPort");
            List<String> res = new List<String>();

            foreach (USBDeviceInfo p in ports)
            {
                Boolean found = false;
                foreach (USBDeviceInfo m in modems)
                {
                    // A modem without a PNPDeviceID never matches. A port with a null one compares
                    // as unequal, since a non-null string sorts after null.
                    if (m.PnpDeviceID != null && m.PnpDeviceID.CompareTo(p.PnpDeviceID) == 0)
                    {
                        found = true;
                        break;
                    }
                }
                if (found && p.DeviceID != null)
                {
                    // For Win32_SerialPort the DeviceID is the port name, such as COM3, which is
                    // the form SerialPort.PortName expects.
                    res.Add(p.DeviceID);
                }
            }
            return res;
        }


    }

    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }

        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
