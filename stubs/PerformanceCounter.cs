// Stands in for System.Diagnostics.PerformanceCounter (Windows performance counters) on machines
// without them: only the "System Up Time" counter of the "System" category, read from /proc/uptime.
using System.Globalization;
using System.IO;

namespace System.Diagnostics
{
    public class PerformanceCounter : ComponentModel.Component
    {
        public PerformanceCounter(string categoryName, string counterName)
        {
            // Every category but System throws, though Windows provides many more.
            if (!String.Equals(categoryName, "System", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Category does not exist.");
            }
            if (!String.Equals(counterName, "System Up Time", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Counter '" + counterName + "' does not exist in the specified Category.");
            }
        }

        /// <summary>The seconds since boot.</summary>
        public float NextValue()
        {
            return Single.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
        }
    }
}
