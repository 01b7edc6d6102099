/*
 * Copies the five settings of the "Memory" section of an already parsed JSON config into a
 * MemoryMonitorSettings object, resolving each value at runtime through dynamic access.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void ReadMemoryItemSettingsFromConfigFile(ref dynamic jsonReader, ref MemoryMonitorSettings memoryMonitorSettings)
        {
            // The JSON keys differ from the field names, so "EnableUsageInPercentage" sets
            // memoryUsageInPercentage, and likewise for the keys below.
            memoryMonitorSettings.enableMonitorFunction   = jsonReader["Memory"]["EnableMonitorFunction"];
            memoryMonitorSettings.memoryUsageInPercentage = jsonReader["Memory"]["EnableUsageInPercentage"];
            memoryMonitorSettings.totalMemorySize         = jsonReader["Memory"]["EnableTotalSize"];
            memoryMonitorSettings.availableMemorySize     = jsonReader["Memory"]["EnableAvailableSize"];
            memoryMonitorSettings.memoryVoltage           = jsonReader["Memory"]["EnableVoltage"];
        }
    }
}
