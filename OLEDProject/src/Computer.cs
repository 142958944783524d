using System;
using System.Diagnostics;
using System.Management;

namespace OLEDProject
{
    /// <summary>
    /// The PC's readings for the hardware show: CPU temperature (°C), clock (MHz), load (%),
    /// power (W) and memory in use (%). Update refreshes them; a reading that the machine does not
    /// offer reads "NA".
    /// </summary>
    public class Computer
    {
        public string Temperature { get; private set; } = "NA";
        public string HZ { get; private set; } = "NA";
        public string Load { get; private set; } = "NA";
        public string Power { get; private set; } = "NA";
        public string Memory { get; private set; } = "NA";

        private PerformanceCounter powerMeter;

        public Computer()
        {
            try
            {
                powerMeter = new PerformanceCounter("Power Meter", "Power", "_Total", true);
            }
            catch { }
        }

        /// <summary>
        /// The first object that the query returns, or null when there is none or the query fails.
        /// </summary>
        private static ManagementBaseObject First(string scope, string query)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    foreach (ManagementBaseObject obj in searcher.Get())
                        return obj;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// "NA" when the reading fails, as it does for a missing object or counter.
        /// </summary>
        private static string Reading(Func<string> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return "NA";
            }
        }

        public void Update()
        {
            ManagementBaseObject cpu = First(@"root\CIMV2", "SELECT CurrentClockSpeed, LoadPercentage FROM Win32_Processor");
            HZ = Reading(() => cpu["CurrentClockSpeed"].ToString());
            Load = Reading(() => cpu["LoadPercentage"].ToString());
            // Tenths of a kelvin.
            ManagementBaseObject zone = First(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            Temperature = Reading(() => (Convert.ToDouble(zone["CurrentTemperature"]) / 10 - 273.15).ToString("0"));
            // Kilobytes free of the total.
            ManagementBaseObject os = First(@"root\CIMV2", "SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem");
            Memory = Reading(() => (100 - 100 * Convert.ToDouble(os["FreePhysicalMemory"]) / Convert.ToDouble(os["TotalVisibleMemorySize"])).ToString("0"));
            // The counter gives milliwatts.
            Power = Reading(() => (powerMeter.NextValue() / 1000).ToString("0"));
        }
    }
}
