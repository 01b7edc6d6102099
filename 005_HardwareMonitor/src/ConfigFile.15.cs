/*
 * Copies the alarm, alert-output and log switches from network and disk-health alert settings into
 * same-named keys under the Network and DiskHealth sections of a dynamic JSON object.
 */
using Selmeria.SystemManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.ExceptionServices;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void WriteNetworkAlertSettingsToConfigFile(ref dynamic jsonReader, NetworkAlertSettings networkAlertSettings)
        {
            // Only sets keys inside an existing Network section; the section itself is not created
            // here, and its other keys are left unchanged.
            jsonReader["Network"]["EnableAlarm"] = networkAlertSettings.alertSetting.EnableAlarm;
            jsonReader["Network"]["EnableAlertOutput"] = networkAlertSettings.alertSetting.EnableAlertOutput;
            jsonReader["Network"]["EnableLog"] = networkAlertSettings.alertSetting.EnableLog;
        }

        public void WriteDiskHealthAlertSettingsToConfigFile(ref dynamic jsonReader, DiskHealthAlertSettings diskHealthAlertSettings)
        {
            // Writes the same three keys as the network method, but under DiskHealth.
            jsonReader["DiskHealth"]["EnableAlarm"] = diskHealthAlertSettings.alertSetting.EnableAlarm;
            jsonReader["DiskHealth"]["EnableAlertOutput"] = diskHealthAlertSettings.alertSetting.EnableAlertOutput;
            jsonReader["DiskHealth"]["EnableLog"] = diskHealthAlertSettings.alertSetting.EnableLog;
        }
    }
}
