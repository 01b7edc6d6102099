/*
 * Copies the three disk-health alert switches from the already parsed JSON config into the
 * caller's settings, reading each from the "DiskHealth" section as an int.
 */
using System.Management;
using Newtonsoft.Json;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// Only alertSetting is written, and each value is cast to int.
        /// </summary>
        public void ReadDiskHealthAlertSettingsFromConfigFile(ref dynamic jsonReader, ref DiskHealthAlertSettings diskHealthAlertSettings)
        {
            // Each flag takes the value stored under its own same-named key.
            diskHealthAlertSettings.alertSetting.EnableAlarm = (int)jsonReader["DiskHealth"]["EnableAlarm"];
            diskHealthAlertSettings.alertSetting.EnableAlertOutput = (int)jsonReader["DiskHealth"]["EnableAlertOutput"];
            diskHealthAlertSettings.alertSetting.EnableLog = (int)jsonReader["DiskHealth"]["EnableLog"];
        }
    }
}
