/*
 * Copies the mainboard alert settings into a JSON object that is already loaded and held as
 * dynamic, overwriting values under Mainboard.Power and Mainboard.Temperature. Nothing is written
 * to disk here, so saving is left to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// 報警設定存檔
        /// </summary>
        public void WriteMainboardAlertSettingsToConfigFile(ref dynamic jsonReader, MainboardAlertSettings mainboardAlertSettings)
        {
            // Only leaf values are assigned. The Mainboard, Power and Temperature objects are
            // looked up, not created, so they must already exist in jsonReader. Power stores only
            // these three switches and has no thresholds.
            jsonReader["Mainboard"]["Power"]["EnableAlarm"] = mainboardAlertSettings.powerAlertSetting.EnableAlarm;
            jsonReader["Mainboard"]["Power"]["EnableAlertOutput"] = mainboardAlertSettings.powerAlertSetting.EnableAlertOutput;
            jsonReader["Mainboard"]["Power"]["EnableLog"] = mainboardAlertSettings.powerAlertSetting.EnableLog;
            jsonReader["Mainboard"]["Temperature"]["EnableAlarm"] = mainboardAlertSettings.temperatureAlertSetting.EnableAlarm;
            jsonReader["Mainboard"]["Temperature"]["EnableAlertOutput"] = mainboardAlertSettings.temperatureAlertSetting.EnableAlertOutput;
            jsonReader["Mainboard"]["Temperature"]["EnableLog"] = mainboardAlertSettings.temperatureAlertSetting.EnableLog;
            // The threshold fields come from temperatureAlertThresholdSetting, not
            // temperatureAlertSetting, so both sub-objects must be non-null.
            jsonReader["Mainboard"]["Temperature"]["EnableMaxAlert"] = mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert;
            jsonReader["Mainboard"]["Temperature"]["EnableMinAlert"] = mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert;
            jsonReader["Mainboard"]["Temperature"]["EnablePeriod"] = mainboardAlertSettings.temperatureAlertThresholdSetting.EnablePeriod;
            // Thresholds are copied as given, without range checks.
            jsonReader["Mainboard"]["Temperature"]["ThresholdMax"] = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMax;
            jsonReader["Mainboard"]["Temperature"]["ThresholdMin"] = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMin;
            jsonReader["Mainboard"]["Temperature"]["ThresholdPeriod"] = mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod;
        }
    }
}
