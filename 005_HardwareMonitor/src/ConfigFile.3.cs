/*
 * Copies the partition and disk-health monitor switches out of a parsed configuration object,
 * reading each value by section and key into the settings object the caller passes by reference.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void ReadPartitionItemSettingsFromConfigFile(ref dynamic jsonReader, ref PartitionMonitorSettings partitionMonitorSettings)
        {
            partitionMonitorSettings.enableMonitorFunction = jsonReader["Partition"]["EnableMonitorFunction"];
            // Config keys carry an Enable prefix that the field names drop, so
            // EnableUsageInPercentage sets partitionUsageInPercentage.
            partitionMonitorSettings.partitionUsageInPercentage = jsonReader["Partition"]["EnableUsageInPercentage"];
            partitionMonitorSettings.totalPartitionSize = jsonReader["Partition"]["EnableTotalSize"];
            partitionMonitorSettings.availablePartitionSize = jsonReader["Partition"]["EnableAvailableSize"];
        }

        public void ReadDiskHealthItemSettingsFromConfigFile(ref dynamic jsonReader, ref DiskHealthMonitorSettings diskHealthMonitorSettings)
        {
            // Only EnableMonitorFunction is read from the DiskHealth section.
            diskHealthMonitorSettings.enableMonitorFunction = jsonReader["DiskHealth"]["EnableMonitorFunction"];
        }
    }
}
