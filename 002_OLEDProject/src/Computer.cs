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
            catch
            {
                powerMeter = null;
            }
        }

        /// <summary>
        /// The first object that the query returns, read by read; "NA" when there is none or the
        /// query fails.
        /// </summary>
        private static string Query(string scope, string query, Func<ManagementBaseObject, string> read)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    foreach (ManagementBaseObject obj in searcher.Get())
                        return read(obj);
            }
            catch { }
            return "NA";
        }

        public void Update()
        {
            HZ = Query(@"root\CIMV2", "SELECT CurrentClockSpeed FROM Win32_Processor", o => o["CurrentClockSpeed"].ToString());
            Load = Query(@"root\CIMV2", "SELECT LoadPercentage FROM Win32_Processor", o => o["LoadPercentage"].ToString());
            // Tenths of a kelvin.
            Temperature = Query(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature",
                o => (Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15).ToString("0"));
            // Kilobytes free of the total.
            Memory = Query(@"root\CIMV2", "SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem",
                o => (100 - 100 * Convert.ToDouble(o["FreePhysicalMemory"]) / Convert.ToDouble(o["TotalVisibleMemorySize"])).ToString("0"));
            try
            {
                // The counter gives milliwatts.
                Power = (powerMeter.NextValue() / 1000).ToString("0");
            }
            catch
            {
                Power = "NA";
            }
        }
    }
}
