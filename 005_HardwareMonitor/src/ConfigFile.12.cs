/*
 * Writes memory-usage alert settings into a dynamic JSON object under the path Memory, then Usage,
 * replacing nine values in place. It assigns into existing Memory and Usage nodes and never
 * creates them, so the caller must supply a document that already contains both.
 */
using System;
using Newtonsoft.Json;

using RAIDStatusLib;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Selmeria.SystemManagement;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void WriteMemoryAlertSettingsToConfigFile(ref dynamic jsonReader, MemoryAlertSettings memoryAlertSettings)
        {
            // The three output switches (alarm, alert output, log) come from usageAlertSetting.
            jsonReader["Memory"]["Usage"]["EnableAlarm"] = memoryAlertSettings.usageAlertSetting.EnableAlarm;
            jsonReader["Memory"]["Usage"]["EnableAlertOutput"] = memoryAlertSettings.usageAlertSetting.EnableAlertOutput;
            jsonReader["Memory"]["Usage"]["EnableLog"] = memoryAlertSettings.usageAlertSetting.EnableLog;

            // The enable flags for the maximum, minimum and period checks come from
            // usageAlertThresholdSetting.
            jsonReader["Memory"]["Usage"]["EnableMaxAlert"] = memoryAlertSettings.usageAlertThresholdSetting.EnableMaxAlert;
            jsonReader["Memory"]["Usage"]["EnableMinAlert"] = memoryAlertSettings.usageAlertThresholdSetting.EnableMinAlert;
            jsonReader["Memory"]["Usage"]["EnablePeriod"] = memoryAlertSettings.usageAlertThresholdSetting.EnablePeriod;

            // The limits that those flags switch on come from the same threshold setting object.
            jsonReader["Memory"]["Usage"]["ThresholdMax"] = memoryAlertSettings.usageAlertThresholdSetting.ThresholdMax;
            jsonReader["Memory"]["Usage"]["ThresholdMin"] = memoryAlertSettings.usageAlertThresholdSetting.ThresholdMin;
            jsonReader["Memory"]["Usage"]["ThresholdPeriod"] = memoryAlertSettings.usageAlertThresholdSetting.ThresholdPeriod;
        }
    }
}
