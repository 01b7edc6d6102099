/*
 * Fills a CpuAlertSettings object from already-parsed JSON configuration. Every value sits under
 * "CPU" and is split into a "Usage" and a "Temperature" section. Each section feeds two parts of
 * the settings: the alert flags and the threshold settings. Values come through dynamic indexing,
 * so each is converted to its field's type at run time.
 */
using Newtonsoft.Json;

namespace HardwareMonitor {
    public partial class ConfigFile {
        /// <summary>
        /// The method looks up each key by a fixed path and does not check first that it exists, so
        /// a missing section or key is not handled here.
        /// </summary>
        public void ReadCPUAlertSettingsFromConfigFile(ref dynamic jsonReader,
            ref CpuAlertSettings cpuAlertSettings) {
            // Usage
            cpuAlertSettings.usageAlertSetting.EnableAlarm = jsonReader["CPU"]["Usage"]["EnableAlarm"];
            cpuAlertSettings.usageAlertSetting.EnableAlertOutput = jsonReader["CPU"]["Usage"]["EnableAlertOutput"];
            cpuAlertSettings.usageAlertSetting.EnableLog = jsonReader["CPU"]["Usage"]["EnableLog"];

            // Temperature
            cpuAlertSettings.temperatureAlertSetting.EnableAlarm = jsonReader["CPU"]["Temperature"]["EnableAlarm"];
            cpuAlertSettings.temperatureAlertSetting.EnableAlertOutput = jsonReader["CPU"]["Temperature"]["EnableAlertOutput"];
            cpuAlertSettings.temperatureAlertSetting.EnableLog = jsonReader["CPU"]["Temperature"]["EnableLog"];

            // Usage
            cpuAlertSettings.usageAlertThresholdSetting.EnableMaxAlert = jsonReader["CPU"]["Usage"]["EnableMaxAlert"];
            cpuAlertSettings.usageAlertThresholdSetting.EnableMinAlert = jsonReader["CPU"]["Usage"]["EnableMinAlert"];
            cpuAlertSettings.usageAlertThresholdSetting.EnablePeriod = jsonReader["CPU"]["Usage"]["EnablePeriod"];
            cpuAlertSettings.usageAlertThresholdSetting.ThresholdMax = jsonReader["CPU"]["Usage"]["ThresholdMax"];
            cpuAlertSettings.usageAlertThresholdSetting.ThresholdMin = jsonReader["CPU"]["Usage"]["ThresholdMin"];
            cpuAlertSettings.usageAlertThresholdSetting.ThresholdPeriod = jsonReader["CPU"]["Usage"]["ThresholdPeriod"];

            // Temperature
            cpuAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert = jsonReader["CPU"]["Temperature"]["EnableMaxAlert"];
            cpuAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert = jsonReader["CPU"]["Temperature"]["EnableMinAlert"];
            cpuAlertSettings.temperatureAlertThresholdSetting.EnablePeriod = jsonReader["CPU"]["Temperature"]["EnablePeriod"];
            cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMax = jsonReader["CPU"]["Temperature"]["ThresholdMax"];
            cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMin = jsonReader["CPU"]["Temperature"]["ThresholdMin"];
            // This is the last key read; any other keys in the section are ignored.
            cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod = jsonReader["CPU"]["Temperature"]["ThresholdPeriod"];
        }
    }
}
