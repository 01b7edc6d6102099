/*
 * Turns alert configuration for each monitored hardware item into a flat list of AlertSetting
 * entries, and switches a relay output through a native library. Each Prepare method builds one
 * entry, or one entry per partition, disk or network port. It records which alert options that
 * item offers and copies the user's flags and thresholds from the matching ConfigFile settings
 * struct. CPU, memory, partition and mainboard temperature entries take their thresholds from the
 * config. Disk health and network entries read per-device bits from a bitmask, with their device
 * counts and names coming from shared memory. The caller's list grows in the order the Prepare
 * methods are called; no method clears it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace HardwareMonitor

{
    /// <summary>
    /// All members are static, so the class holds no per-instance state; each call builds what it
    /// needs, such as a new ConfigFile, and keeps nothing between calls.
    /// </summary>
    public class Alert : AbstractAlert

    {
        /// <summary>
        /// Root names for drive letters A to Z, in order, so a drive's position here is its slot in
        /// the per-drive partition settings arrays: "C:\\" is index 2 and "D:\\" is index 3.
        /// </summary>
        public static readonly string[] TriggerDriveName = { "A:\\", "B:\\", "C:\\", "D:\\", "E:\\", "F:\\", 
        "G:\\", "H:\\", "I:\\", "J:\\", "K:\\", "L:\\", "M:\\", "N:\\", "O:\\", "P:\\", "Q:\\", "R:\\", 
        "S:\\", "T:\\", "U:\\", "V:\\", "W:\\", "X:\\", "Y:\\", "Z:\\" };

        /// <summary>
        /// Values the user chose for one item, as integer flags and thresholds; the flags are used
        /// as 0 or 1.
        /// </summary>
        public struct AlertItemSetting
        {

            /// <summary>
            /// Master switch for alerting on this item.
            /// </summary>
            public int enableAlert;

            public int enableMinAlert;

            public int enableMaxAlert;

            public int enablePeriodAlert;

            /// <summary>
            /// Lower bound compared against readings, in the unit named by AlertSetting.unit.
            /// </summary>
            public int minThresholdValue;

            public int maxThresholdValue;

            /// <summary>
            /// Copied from the config's ThresholdPeriod; carried along with enablePeriodAlert.
            /// </summary>
            public int periodThresholdValue;

            public int enableLog;

            /// <summary>
            /// Whether a triggered alert should also drive the relay output.
            /// </summary>
            public int enableRelayOutput;

        }



        /// <summary>
        /// Which alert controls an item supports, each 1 or 0, set by the Prepare methods rather
        /// than read from the config. For disk health, network and mainboard power the min, max and
        /// period entries are 0.
        /// </summary>
        public struct AvailableAlertOption

        {

            public int enableAlert;

            public int enableMinAlert;

            public int enableMaxAlert;

            public int enablePeriodAlert;

            public int enableRelayOutput;

        }

        /// <summary>
        /// One entry per monitored item or device, pairing a display label and unit with what the
        /// item supports and what the user chose.
        /// </summary>
        public struct AlertSetting

        {

            public HardwareMonitorItem item;

            /// <summary>
            /// "%" for usage items, "°C" for temperatures and empty for items without a numeric
            /// reading.
            /// </summary>
            public string unit;

            public string friendlyName;

            public AvailableAlertOption availableAlertOption;

            public AlertItemSetting alertItemSetting;

        }



        /// <summary>
        /// Kind of hardware an AlertSetting refers to. Partition, disk health and network may each
        /// appear several times in one list, once per device.
        /// </summary>
        public enum HardwareMonitorItem

        {

            CPUUsage,

            CPUTemperature,

            MemoryUsage,

            PartitionUsage,

            MainboardTemperature,

            NetworkConnection,

            MainboardPower,

            DiskHealth,

        };



        /// <summary>
        /// This switches the relay through the native SetRelayOutput and passes relayOutput through
        /// unchanged. It returns whether the relay was switched.
        /// </summary>
        public static bool SendAlert(StringBuilder deviceName, int relayOutput)
        {
            // Overwritten by the native call, so its starting value never reaches the caller.
            bool ret = true;

            // Console trace of the requested relay state before the native call.
            Console.WriteLine("SendAlert: relayOutput = {0}", relayOutput);
            // Returns whatever the native SetRelayOutput reports; no retry or error handling
            // happens here.
            ret = SetRelayOutput(deviceName, relayOutput);
            return ret;
        }

        /// <summary>
        /// CharSet.Unicode marshals the StringBuilder as a wide string. SetLastError lets a caller
        /// read Marshal.GetLastWin32Error after a false result. The native BOOL return is
        /// marshalled to bool.
        /// </summary>
        [DllImport("HardwareMonitorApi.dll", SetLastError = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool SetRelayOutput([In] StringBuilder deviceName, [In] int lpRelayOutput);

        /// <summary>
        /// Fills the caller's struct in place through ref using a ConfigFile created for this call
        /// only.
        /// </summary>
        public static void GetAlertSettingsFromConfigFile(ref ConfigFile.AlertSettings alertSettings)
        {
            ConfigFile configFile = new ConfigFile();
            configFile.ReadAlertSettingsFromConfigFile(ref alertSettings);
        }

        /// <summary>
        /// Creates its own ConfigFile and writes the whole settings struct through it.
        /// </summary>
        public static void SetAlertSettingsToConfigFile(StringBuilder deviceName, ConfigFile.AlertSettings alertSettings)

        {
            ConfigFile configFile = new ConfigFile();
            configFile.WriteAlertSettingsToConfigFile(alertSettings);
        }

        public static void SetAlertSettingsToSharedmemory(StringBuilder deviceName, ConfigFile.AlertSettings alertSettings)
        {
        }

        /// <summary>
        /// Adds exactly one CPU usage entry; all four alert options are offered.
        /// </summary>
        public static void PrepareCpuUsageAlertSetting(ConfigFile.CpuAlertSettings cpuAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            // new zeroes every int field and leaves the strings null, so any field not assigned
            // below stays 0.
            AlertSetting alertSetting = new AlertSetting();

            // Set hardware control item
            alertSetting.item = HardwareMonitorItem.CPUUsage;

            // Set unit of measurement
            alertSetting.unit = "%";

            // Set friendly name
            alertSetting.friendlyName = "CPU Utilization";

            // Prepare available alert option
            alertSetting.availableAlertOption.enableAlert = 1;
            // Usage is a numeric reading, so min, max and period alerts are all offered along with
            // the relay.
            alertSetting.availableAlertOption.enableMinAlert = 1;
            alertSetting.availableAlertOption.enableMaxAlert = 1;
            alertSetting.availableAlertOption.enablePeriodAlert = 1;
            alertSetting.availableAlertOption.enableRelayOutput = 1;

            // Prepare alert threshold setting
            alertSetting.alertItemSetting.enableAlert = cpuAlertSettings.usageAlertSetting.EnableAlarm;
            // Threshold flags and values come from usageAlertThresholdSetting, while the alarm,
            // relay and log switches come from usageAlertSetting.
            alertSetting.alertItemSetting.enableMinAlert = cpuAlertSettings.usageAlertThresholdSetting.EnableMinAlert;
            alertSetting.alertItemSetting.enableMaxAlert = cpuAlertSettings.usageAlertThresholdSetting.EnableMaxAlert;
            alertSetting.alertItemSetting.enablePeriodAlert = cpuAlertSettings.usageAlertThresholdSetting.EnablePeriod;
            alertSetting.alertItemSetting.enableRelayOutput = cpuAlertSettings.usageAlertSetting.EnableAlertOutput;
            // Thresholds are copied as stored; with unit "%", a ThresholdMax of 90 means 90
            // percent.
            alertSetting.alertItemSetting.minThresholdValue = cpuAlertSettings.usageAlertThresholdSetting.ThresholdMin;
            alertSetting.alertItemSetting.maxThresholdValue = cpuAlertSettings.usageAlertThresholdSetting.ThresholdMax;
            alertSetting.alertItemSetting.periodThresholdValue = cpuAlertSettings.usageAlertThresholdSetting.ThresholdPeriod;
            alertSetting.alertItemSetting.enableLog = cpuAlertSettings.usageAlertSetting.EnableLog;

            // The entry is appended to the caller's list, so entries keep the order in which the
            // Prepare methods are called.
            alertSettingList.Add(alertSetting);
        }

        /// <summary>
        /// Same layout as the CPU usage entry, read from the temperature pair of CPU settings and
        /// labelled in °C.
        /// </summary>
        public static void PrepareCpuTemperatureAlertSetting(ConfigFile.CpuAlertSettings cpuAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            AlertSetting alertSetting = new AlertSetting();

            // Set hardware control item
            alertSetting.item = HardwareMonitorItem.CPUTemperature;

            // Set unit of measurement
            alertSetting.unit = "°C";

            // Set friendly name
            alertSetting.friendlyName = "CPU Temperature";

            // Prepare available alert option
            alertSetting.availableAlertOption.enableAlert = 1;
            alertSetting.availableAlertOption.enableMinAlert = 1;
            alertSetting.availableAlertOption.enableMaxAlert = 1;
            alertSetting.availableAlertOption.enablePeriodAlert = 1;
            alertSetting.availableAlertOption.enableRelayOutput = 1;

            // Prepare alert threshold setting
            alertSetting.alertItemSetting.enableAlert = cpuAlertSettings.temperatureAlertSetting.EnableAlarm;
            alertSetting.alertItemSetting.enableMinAlert = cpuAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert;
            alertSetting.alertItemSetting.enableMaxAlert = cpuAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert;
            alertSetting.alertItemSetting.enablePeriodAlert = cpuAlertSettings.temperatureAlertThresholdSetting.EnablePeriod;
            alertSetting.alertItemSetting.enableRelayOutput = cpuAlertSettings.temperatureAlertSetting.EnableAlertOutput;
            alertSetting.alertItemSetting.minThresholdValue = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMin;
            alertSetting.alertItemSetting.maxThresholdValue = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMax;
            alertSetting.alertItemSetting.periodThresholdValue = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod;
            alertSetting.alertItemSetting.enableLog = cpuAlertSettings.temperatureAlertSetting.EnableLog;

            alertSettingList.Add(alertSetting);
        }

        /// <summary>
        /// Adds one memory entry from the memory usage settings, with the same four options as CPU
        /// usage.
        /// </summary>
        public static void PrepareMemoryUsageAlertSetting(ConfigFile.MemoryAlertSettings memoryAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            AlertSetting alertSetting = new AlertSetting();

            // Set hardware control item
            alertSetting.item = HardwareMonitorItem.MemoryUsage;

            // Set unit of measurement
            alertSetting.unit = "%";

            // Set friendly name
            alertSetting.friendlyName = "Memory Usage";

            // Prepare available alert option
            alertSetting.availableAlertOption.enableAlert = 1;
            alertSetting.availableAlertOption.enableMinAlert = 1;
            alertSetting.availableAlertOption.enableMaxAlert = 1;
            alertSetting.availableAlertOption.enablePeriodAlert = 1;
            alertSetting.availableAlertOption.enableRelayOutput = 1;

            // Prepare alert threshold setting
            alertSetting.alertItemSetting.enableAlert = memoryAlertSettings.usageAlertSetting.EnableAlarm;
            alertSetting.alertItemSetting.enableMinAlert = memoryAlertSettings.usageAlertThresholdSetting.EnableMinAlert;
            alertSetting.alertItemSetting.enableMaxAlert = memoryAlertSettings.usageAlertThresholdSetting.EnableMaxAlert;
            alertSetting.alertItemSetting.enablePeriodAlert = memoryAlertSettings.usageAlertThresholdSetting.EnablePeriod;
            alertSetting.alertItemSetting.enableRelayOutput = memoryAlertSettings.usageAlertSetting.EnableAlertOutput;
            alertSetting.alertItemSetting.minThresholdValue = memoryAlertSettings.usageAlertThresholdSetting.ThresholdMin;
            alertSetting.alertItemSetting.maxThresholdValue = memoryAlertSettings.usageAlertThresholdSetting.ThresholdMax;
            alertSetting.alertItemSetting.periodThresholdValue = memoryAlertSettings.usageAlertThresholdSetting.ThresholdPeriod;
            alertSetting.alertItemSetting.enableLog = memoryAlertSettings.usageAlertSetting.EnableLog;

            alertSettingList.Add(alertSetting);
        }

        /// <summary>
        /// Adds one entry per fixed or removable drive currently present, so the count varies with
        /// the machine and nothing is added when no such drive exists.
        /// </summary>
        public static void PreparePartitionUsageAlertSetting(ConfigFile.PartitionAlertSettings partitionAlertSettings, 
            ref List<AlertSetting> alertSettingList)
        {
            // Network, optical and RAM drives are excluded by the DriveType filter. The drive
            // order follows DriveInfo.GetDrives.
            DriveInfo[] drives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed ||
                        drive.DriveType == DriveType.Removable).ToArray();

            foreach (DriveInfo drive in drives)
            {
                // A fresh struct per drive keeps one drive's values from leaking into the next
                // entry.
                AlertSetting alertSetting = new AlertSetting();

                // Set hardware control item
                alertSetting.item = HardwareMonitorItem.PartitionUsage;

                // Set unit of measurement
                alertSetting.unit = "%";

                // Set friendly name
                alertSetting.friendlyName = drive.Name + " partition usage";

                // Maps the drive's root name to its letter's position, for example "E:\\" to 4;
                // that position indexes both per-drive arrays in partitionAlertSettings.
                int tri_drv_idx = Array.IndexOf(TriggerDriveName, drive.Name);

                // Prepare available alert option
                alertSetting.availableAlertOption.enableAlert = 1;
                alertSetting.availableAlertOption.enableMinAlert = 1;
                alertSetting.availableAlertOption.enableMaxAlert = 1;
                alertSetting.availableAlertOption.enablePeriodAlert = 1;
                alertSetting.availableAlertOption.enableRelayOutput = 1;

                // Prepare alert threshold setting
                alertSetting.alertItemSetting.enableAlert = partitionAlertSettings.usageAlertSetting[tri_drv_idx].EnableAlarm;
                alertSetting.alertItemSetting.enableMinAlert = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].EnableMinAlert;
                alertSetting.alertItemSetting.enableMaxAlert = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].EnableMaxAlert;
                alertSetting.alertItemSetting.enablePeriodAlert = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].EnablePeriod;
                alertSetting.alertItemSetting.enableRelayOutput = partitionAlertSettings.usageAlertSetting[tri_drv_idx].EnableAlertOutput;
                alertSetting.alertItemSetting.minThresholdValue = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].ThresholdMin;
                alertSetting.alertItemSetting.maxThresholdValue = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].ThresholdMax;
                alertSetting.alertItemSetting.periodThresholdValue = partitionAlertSettings.usageAlertThresholdSetting[tri_drv_idx].ThresholdPeriod;
                alertSetting.alertItemSetting.enableLog = partitionAlertSettings.usageAlertSetting[tri_drv_idx].EnableLog;
                
                alertSettingList.Add(alertSetting);

            }
        }

        /// <summary>
        /// Adds one disk health entry per physical port reported in shared memory, labelled by the
        /// disk's serial number.
        /// </summary>
        public static void PrepareDiskHealthAlertSetting(ConfigFile.DiskHealthAlertSettings diskHealthAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            MonitorItem.MXDiskItemCount itemCount = new MonitorItem.MXDiskItemCount();
            MonitorItem.MXDiskStatus diskStatus = new MonitorItem.MXDiskStatus();

            // The array must exist before GetDiskInfoFromSharedMemory fills it. The loop reads
            // diskInfo[i] for each port, so physicalPortCount has to stay within these 16 slots.
            diskStatus.diskInfo = new MonitorItem.MXDiskInfo[16];  // max disk count is 16

            // Count and disk info are read once, before the loop, so both reflect the same moment
            // only if shared memory is not changing between the two reads.
            SharedMemory.GetDiskItemCountFromSharedMemory(ref itemCount);
            SharedMemory.GetDiskInfoFromSharedMemory(ref diskStatus);

            for (int i = 0; i < itemCount.physicalPortCount; i++)
            {
                AlertSetting alertSetting = new AlertSetting();

                // Set hardware control item
                alertSetting.item = HardwareMonitorItem.DiskHealth;

                // Set unit of measurement
                alertSetting.unit = "";

                // Set friendly name
                alertSetting.friendlyName = diskStatus.diskInfo[i].serialNumber;

                // Prepare available alert option
                alertSetting.availableAlertOption.enableAlert = 1;
                // Health has no numeric reading, so only the alarm and relay are offered, and the
                // threshold fields stay 0.
                alertSetting.availableAlertOption.enableMinAlert = 0;
                alertSetting.availableAlertOption.enableMaxAlert = 0;
                alertSetting.availableAlertOption.enablePeriodAlert = 0;
                alertSetting.availableAlertOption.enableRelayOutput = 1;

                // Prepare alert threshold setting
                alertSetting.alertItemSetting.enableAlert = (diskHealthAlertSettings.alertSetting.EnableAlarm >> i) & 1;
                
                // Log and relay use the same per-disk bit layout as the alarm mask.
                alertSetting.alertItemSetting.enableLog = (diskHealthAlertSettings.alertSetting.EnableLog >> i) & 1;
                alertSetting.alertItemSetting.enableRelayOutput = (diskHealthAlertSettings.alertSetting.EnableAlertOutput >> i) & 1;

                alertSettingList.Add(alertSetting);
            }
        }

        /// <summary>
        /// Adds one connection entry per network port, named by its connection ID, with per-port
        /// flags taken from bitmasks.
        /// </summary>
        public static void PrepareNetworkAlertSetting(ConfigFile.NetworkAlertSettings networkAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            // The port count and the status list come from separate shared-memory reads, and the
            // loop indexes lanPortStatus by this count, so the list must hold at least count
            // entries.
            int count = 0;
            SharedMemory.GetNetworkCountFromSharedMemory(ref count);
            MonitorItem.MXNetworkStatus networkStatus = new MonitorItem.MXNetworkStatus();
            // An empty list is provided so GetNetworkStatusFromSharedMemory receives a non-null
            // list in networkStatus.
            networkStatus.lanPortStatus = new List<MonitorItem.MXNetworkItemStatus>();

            SharedMemory.GetNetworkStatusFromSharedMemory(ref networkStatus);

            // Ports are numbered by list position, and that position picks the bit in each mask.
            for (int i = 0; i < count; i++)
            {
                AlertSetting alertSetting = new AlertSetting();

                // Set hardware control item
                alertSetting.item = HardwareMonitorItem.NetworkConnection;

                // Set unit of measurement
                alertSetting.unit = "";

                // Set friendly name
                alertSetting.friendlyName = networkStatus.lanPortStatus[i].netConnectionID;

                // Prepare available alert option
                alertSetting.availableAlertOption.enableAlert = 1;
                alertSetting.availableAlertOption.enableMinAlert = 0;
                alertSetting.availableAlertOption.enableMaxAlert = 0;
                alertSetting.availableAlertOption.enablePeriodAlert = 0;
                alertSetting.availableAlertOption.enableRelayOutput = 1;

                // Prepare alert threshold setting
                alertSetting.alertItemSetting.enableAlert = (networkAlertSettings.alertSetting.EnableAlarm >> i) & 1;
                alertSetting.alertItemSetting.enableLog = (networkAlertSettings.alertSetting.EnableLog >> i) & 1;
                alertSetting.alertItemSetting.enableRelayOutput = (networkAlertSettings.alertSetting.EnableAlertOutput >> i) & 1;

                alertSettingList.Add(alertSetting);
            }
        }

        /// <summary>
        /// One mainboard temperature entry, built like the CPU temperature entry but from
        /// mainboardAlertSettings.
        /// </summary>
        public static void PrepareMainboardTemperatureAlertSetting(ConfigFile.MainboardAlertSettings mainboardAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            AlertSetting alertSetting = new AlertSetting();

            // Set hardware control item
            alertSetting.item = HardwareMonitorItem.MainboardTemperature;

            // Set unit of measurement
            alertSetting.unit = "°C";

            // Set friendly name
            alertSetting.friendlyName = "Mainboard Temperature";

            // Prepare available alert option
            alertSetting.availableAlertOption.enableAlert = 1;
            alertSetting.availableAlertOption.enableMinAlert = 1;
            alertSetting.availableAlertOption.enableMaxAlert = 1;
            alertSetting.availableAlertOption.enablePeriodAlert = 1;
            alertSetting.availableAlertOption.enableRelayOutput = 1;

            // Prepare alert threshold setting
            alertSetting.alertItemSetting.enableAlert = mainboardAlertSettings.temperatureAlertSetting.EnableAlarm;
            alertSetting.alertItemSetting.enableMinAlert = mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert;
            alertSetting.alertItemSetting.enableMaxAlert = mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert;
            alertSetting.alertItemSetting.enablePeriodAlert = mainboardAlertSettings.temperatureAlertThresholdSetting.EnablePeriod;
            alertSetting.alertItemSetting.enableRelayOutput = mainboardAlertSettings.temperatureAlertSetting.EnableAlertOutput;
            alertSetting.alertItemSetting.minThresholdValue = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMin;
            alertSetting.alertItemSetting.maxThresholdValue = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMax;
            alertSetting.alertItemSetting.periodThresholdValue = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod;
            alertSetting.alertItemSetting.enableLog = mainboardAlertSettings.temperatureAlertSetting.EnableLog;

            alertSettingList.Add(alertSetting);
        }

        /// <summary>
        /// One mainboard power entry from the same MainboardAlertSettings struct as the temperature
        /// entry, using its powerAlertSetting part.
        /// </summary>
        public static void PrepareMainboardPowerAlertSetting(ConfigFile.MainboardAlertSettings mainboardAlertSettings, ref List<AlertSetting> alertSettingList)
        {
            AlertSetting alertSetting = new AlertSetting();

            // Set hardware control item
            alertSetting.item = HardwareMonitorItem.MainboardPower;

            // Set unit of measurement
            alertSetting.unit = "";

            // Set friendly name
            alertSetting.friendlyName = "";

            // Prepare available alert option
            alertSetting.availableAlertOption.enableAlert = 1;
            // Mainboard power copies only the alarm, relay and log flags. Unit, name, thresholds
            // and enablePeriodAlert remain empty or zero as set by new, so no period is offered.
            alertSetting.availableAlertOption.enableMinAlert = 0;
            alertSetting.availableAlertOption.enableMaxAlert = 0;
            alertSetting.availableAlertOption.enablePeriodAlert = 0;
            alertSetting.availableAlertOption.enableRelayOutput = 1;

            // Prepare alert threshold setting
            alertSetting.alertItemSetting.enableAlert = mainboardAlertSettings.powerAlertSetting.EnableAlarm;
            alertSetting.alertItemSetting.enableRelayOutput = mainboardAlertSettings.powerAlertSetting.EnableAlertOutput;
            alertSetting.alertItemSetting.enableLog = mainboardAlertSettings.powerAlertSetting.EnableLog;

            // Called after the temperature method, the two mainboard entries sit next to each
            // other in the list.
            alertSettingList.Add(alertSetting);
        }
    }


}
