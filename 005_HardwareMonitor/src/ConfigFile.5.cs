/*
 * Copies integer options from a parsed JSON configuration into settings passed by reference. The
 * alert loader parses the file once and hands that one reader to each category reader, while the
 * serial and common readers expect the caller to supply it.
 */
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void ReadSerialItemSettingsFromConfigFile(ref dynamic jsonReader, ref SerialMonitorSettings serialMonitorSettings)
        {
            // Both values come from the "SerialPort" section and are cast to int, so those entries
            // must hold numbers convertible to int.
            serialMonitorSettings.enableMonitorFunction = (int)jsonReader["SerialPort"]["EnableMonitorFunction"];
            serialMonitorSettings.eachPortInUse = (int)jsonReader["SerialPort"]["EachPortInUse"];
        }

        public void ReadCommonItemSettingsFromConfigFile(ref dynamic jsonReader, ref CommonMonitorSettings commonMonitorSettings)
        {
            commonMonitorSettings.scanInterval = (int)jsonReader["UserSettings"]["ScanInterval"];
            commonMonitorSettings.alertOutputType = (int)jsonReader["UserSettings"]["AlertOutputType"];
        }

        public void ReadAlertSettingsFromConfigFile(ref AlertSettings alertSettings)
        {
            // One parse serves all six category reads below, so each sees the same file contents.
            var jsonReader = ReadJSONConfigFile();
            ReadCPUAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.cpuAlertSettings);
            ReadMemoryAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.memoryAlertSettings);
            ReadPartitionAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.partitionAlertSettings);
            ReadMainboardAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.mainboardAlertSettings);
            ReadNetworkAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.networkAlertSettings);
            ReadDiskHealthAlertSettingsFromConfigFile(ref jsonReader, ref alertSettings.diskHealthAlertSettings);
        }
    }
}
