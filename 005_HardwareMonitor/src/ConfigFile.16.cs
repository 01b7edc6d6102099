/*
 * Declares plain-data structs nested in ConfigFile that group monitoring and alert options into
 * two trees. HWMonitorSettings holds one settings struct per hardware area plus common options.
 * AlertSettings holds per-area alert structs built from the shared GlobalAlertSetting and
 * AlertThresholdSetting shapes. None of the types holds logic: every leaf is a public int field or
 * an array of structs. Because all are structs, assigning or passing one copies every nested
 * field, so edits to a copy do not reach the original.
 */
using Selmeria.SystemManagement;
using System.Management;

namespace HardwareMonitor
{
    using Newtonsoft.Json;

    public partial class ConfigFile
    {
        /// <summary>
        /// Holds each area's settings by value, so a default instance has every int in every nested
        /// struct at zero.
        /// </summary>
        public struct HWMonitorSettings
        {
            public CPUMonitorSettings cpuMonitorSettings;
            public MemoryMonitorSettings memoryMonitorSettings;
            public PartitionMonitorSettings partitionMonitorSettings;
            public MainboardMonitorSettings mainboardMonitorSettings;
            public NetworkMonitorSettings networkMonitorSettings;
            public SerialMonitorSettings serialMonitorSettings;
            public CommonMonitorSettings commonMonitorSettings;
            public DiskHealthMonitorSettings diskHealthMonitorSettings;
        }

        public struct CommonMonitorSettings
        {
            public int scanInterval;
            public int alertOutputType;
        }

        public struct CPUMonitorSettings
        {
            public int enableMonitorFunction;
            public int cpuUsageInPercentage;
            public int cpuUsageOfEachProcess;
            public int cpuLogicCount;
            public int cpuTemperature;
            public int cpuVoltage;
        }

        public struct DiskHealthMonitorSettings
        {
            public int enableMonitorFunction;
        }

        public struct MemoryMonitorSettings
        {
            public int enableMonitorFunction;
            public int memoryUsageInPercentage;
            public int totalMemorySize;
            public int availableMemorySize;
            public int memoryVoltage;
        }
        public struct PartitionMonitorSettings
        {
            public int enableMonitorFunction;
            public int partitionUsageInPercentage;
            public int totalPartitionSize;
            public int availablePartitionSize;
        }

        public struct MainboardMonitorSettings
        {
            public int enableMonitorFunction;
            public int mainboardPowerIndicator;
            public int mainboardTemperature;
            public int mainboardVoltage;
        }

        public struct NetworkMonitorSettings
        {
            public int enableMonitorFunction;
            public int connectionStatus;
            public int linkSpeed;
            public int networkUtilization;
        }

        public struct SerialMonitorSettings
        {
            public int enableMonitorFunction;
            public int eachPortInUse;
        }
        /// <summary>
        /// Alert structs exist only for CPU, memory, partition, mainboard, network and disk health,
        /// so there is no serial or common entry as in HWMonitorSettings.
        /// </summary>
        public struct AlertSettings
        {
            public CpuAlertSettings cpuAlertSettings;
            public MemoryAlertSettings memoryAlertSettings;
            public PartitionAlertSettings partitionAlertSettings;
            public MainboardAlertSettings mainboardAlertSettings;
            public NetworkAlertSettings networkAlertSettings;
            public DiskHealthAlertSettings diskHealthAlertSettings;
        }
        /// <summary>
        /// Keeps usage and temperature apart, each with its own GlobalAlertSetting and
        /// AlertThresholdSetting field.
        /// </summary>
        public struct CpuAlertSettings
        {
            public GlobalAlertSetting usageAlertSetting;
            public GlobalAlertSetting temperatureAlertSetting;
            public AlertThresholdSetting usageAlertThresholdSetting;
            public AlertThresholdSetting temperatureAlertThresholdSetting;
        }
        public struct DiskHealthAlertSettings
        {
            public GlobalAlertSetting alertSetting;
        }

        public struct MemoryAlertSettings
        {
            public GlobalAlertSetting usageAlertSetting;
            public AlertThresholdSetting usageAlertThresholdSetting;
        }

        /// <summary>
        /// Unlike the other alert structs, this one holds arrays, which are null in a default
        /// instance, so readers must allocate or null-check them. The two arrays are separate, and
        /// nothing here keeps their lengths equal.
        /// </summary>
        public struct PartitionAlertSettings
        {
            /// <summary>
            /// Writing usageAlertSetting[i].EnableLog updates the array element in place. Copying
            /// the element to a local and editing that leaves the array unchanged.
            /// </summary>
            public GlobalAlertSetting[] usageAlertSetting;
            public AlertThresholdSetting[] usageAlertThresholdSetting;
        }

        public struct MainboardAlertSettings
        {
            public GlobalAlertSetting powerAlertSetting;
            public GlobalAlertSetting temperatureAlertSetting;
            public AlertThresholdSetting temperatureAlertThresholdSetting;
        }

        public struct NetworkAlertSettings
        {
            public GlobalAlertSetting alertSetting;
        }

        /// <summary>
        /// Shared by every alert struct as its set of enable options; a copy read out of a parent
        /// struct is independent of it.
        /// </summary>
        public struct GlobalAlertSetting
        {
            public int EnableAlarm;
            public int EnableLog;
            public int EnableAlertOutput;
        }
        /// <summary>
        /// Paired with a GlobalAlertSetting wherever a reading has limits. The struct itself
        /// imposes no range or ordering on these values.
        /// </summary>
        public struct AlertThresholdSetting
        {
            public int ThresholdMin;
            public int ThresholdMax;
            public int ThresholdPeriod;
            public int EnableMinAlert;
            public int EnableMaxAlert;
            public int EnablePeriod;
        }
    }
}
