// Stand-in for Windows' WMI (System.Management), which does not work off Windows. It answers
// "SELECT * FROM Win32_PnPEntity" from the file named by the environment variable PNP_DEVICES:
// one device a line, DeviceID<TAB>Caption. No variable or no file: no devices.
// Only the members that VCom and VcomCommands call.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            string file = Environment.GetEnvironmentVariable("PNP_DEVICES");
            if (!query.Contains("Win32_PnPEntity") || file == null || !File.Exists(file))
                yield break;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split('\t');
                if (fields.Length < 2)
                    continue;
                yield return new ManagementObject(new Dictionary<string, object>
                {
                    ["DeviceID"] = fields[0],
                    ["Caption"] = fields[1]
                });
            }
        }
    }
}
