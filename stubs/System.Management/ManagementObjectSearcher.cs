// Stand-in for WMI (System.Management) outside Windows, where Mono's copy throws
// NotImplementedException. It holds only what CallerId's PortDetector calls and answers
// "Select * From <class>" from a device table: the text file named by the environment variable
// WMI_DEVICE_TABLE, one device a line as "class|DeviceID|PNPDeviceID|Description" (lines starting
// with # are skipped). No file means no devices.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only a query of the form "select * from Class" is accepted. Any other WQL, such as
            // one with a where clause or a property list, throws here, while WMI would evaluate
            // it.
            Match match = Regex.Match(query, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Unsupported query: " + query);
            }
            var devices = new List<ManagementBaseObject>();
            string table = Environment.GetEnvironmentVariable("WMI_DEVICE_TABLE");
            if (!string.IsNullOrEmpty(table) && File.Exists(table))
            {
                foreach (string line in File.ReadAllLines(table))
                {
                    string[] fields = line.Split('|');
                    // Each object holds just three properties, so GetPropertyValue throws for any
                    // other property that a WMI class has.
                    if (fields.Length == 4 && !line.StartsWith("#")
                        && fields[0].Trim().Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    {
                        devices.Add(new ManagementBaseObject(new Dictionary<string, object>
                        {
                            { "DeviceID", fields[1].Trim() },
                            { "PNPDeviceID", fields[2].Trim() },
                            { "Description", fields[3].Trim() },
                        }));
                    }
                }
            }
            return new ManagementObjectCollection(devices);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!properties.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found: " + propertyName);
            }
            return value;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }
}
