/*
 * Copies a CPU alert settings object into a dynamic JSON tree, writing alarm, output, log and
 * threshold values under the "Usage" and "Temperature" nodes of the "CPU" section.
 */
using Newtonsoft.Json;

using MxSys = Selmeria.SystemManagement;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// Only writes through indexers and never reassigns jsonReader. The "CPU", "Usage" and
        /// "Temperature" nodes must already exist, since the method creates none of them, and
        /// nothing is written to disk here.
        /// </summary>
        public void WriteCPUAlertSettingsToConfigFile(ref dynamic jsonReader, CpuAlertSettings cpuAlertSettings)
        {
            // The on/off flags for both metrics come from the two alert settings objects.
            jsonReader["CPU"]["Usage"]["EnableAlarm"] = cpuAlertSettings.usageAlertSetting.EnableAlarm;
            jsonReader["CPU"]["Usage"]["EnableAlertOutput"] = cpuAlertSettings.usageAlertSetting.EnableAlertOutput;
            jsonReader["CPU"]["Usage"]["EnableLog"] = cpuAlertSettings.usageAlertSetting.EnableLog;
            jsonReader["CPU"]["Temperature"]["EnableAlarm"] = cpuAlertSettings.temperatureAlertSetting.EnableAlarm;
            jsonReader["CPU"]["Temperature"]["EnableAlertOutput"] = cpuAlertSettings.temperatureAlertSetting.EnableAlertOutput;
            jsonReader["CPU"]["Temperature"]["EnableLog"] = cpuAlertSettings.temperatureAlertSetting.EnableLog;
            // The threshold settings are a separate object but go into the same "Usage" node as
            // its flags, so each metric's flags and limits share one JSON node.
            jsonReader["CPU"]["Usage"]["EnableMaxAlert"] = cpuAlertSettings.usageAlertThresholdSetting.EnableMaxAlert;
            jsonReader["CPU"]["Usage"]["EnableMinAlert"] = cpuAlertSettings.usageAlertThresholdSetting.EnableMinAlert;
            jsonReader["CPU"]["Usage"]["EnablePeriod"] = cpuAlertSettings.usageAlertThresholdSetting.EnablePeriod;
            jsonReader["CPU"]["Usage"]["ThresholdMax"] = cpuAlertSettings.usageAlertThresholdSetting.ThresholdMax;
            jsonReader["CPU"]["Usage"]["ThresholdMin"] = cpuAlertSettings.usageAlertThresholdSetting.ThresholdMin;
            jsonReader["CPU"]["Usage"]["ThresholdPeriod"] = cpuAlertSettings.usageAlertThresholdSetting.ThresholdPeriod;
            // Temperature uses the same six threshold keys as usage, so both nodes keep an
            // identical shape.
            jsonReader["CPU"]["Temperature"]["EnableMaxAlert"] = cpuAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert;
            jsonReader["CPU"]["Temperature"]["EnableMinAlert"] = cpuAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert;
            jsonReader["CPU"]["Temperature"]["EnablePeriod"] = cpuAlertSettings.temperatureAlertThresholdSetting.EnablePeriod;
            jsonReader["CPU"]["Temperature"]["ThresholdMax"] = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMax;
            jsonReader["CPU"]["Temperature"]["ThresholdMin"] = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMin;
            jsonReader["CPU"]["Temperature"]["ThresholdPeriod"] = cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod;
        }
    }
}
