/*
 * Copies mainboard alert settings from a parsed JSON object into a caller-supplied
 * MainboardAlertSettings, reading the "Power" and "Temperature" objects under "Mainboard".
 */
namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// The settings object is passed by ref, so the caller's settings receive the writes; each
        /// value's conversion to its field type is bound at run time, so a value of the wrong kind
        /// fails only when its line runs.
        /// </summary>
        public void ReadMainboardAlertSettingsFromConfigFile(ref dynamic jsonReader, ref MainboardAlertSettings mainboardAlertSettings)
        {
            // Power has only the three on/off flags for alarm, alert output and log.
            mainboardAlertSettings.powerAlertSetting.EnableAlarm = jsonReader["Mainboard"]["Power"]["EnableAlarm"];
            mainboardAlertSettings.powerAlertSetting.EnableAlertOutput = jsonReader["Mainboard"]["Power"]["EnableAlertOutput"];
            mainboardAlertSettings.powerAlertSetting.EnableLog = jsonReader["Mainboard"]["Power"]["EnableLog"];

            mainboardAlertSettings.temperatureAlertSetting.EnableAlarm = jsonReader["Mainboard"]["Temperature"]["EnableAlarm"];
            mainboardAlertSettings.temperatureAlertSetting.EnableAlertOutput = jsonReader["Mainboard"]["Temperature"]["EnableAlertOutput"];
            mainboardAlertSettings.temperatureAlertSetting.EnableLog = jsonReader["Mainboard"]["Temperature"]["EnableLog"];

            // The temperature threshold settings are read from the same "Temperature" object as
            // its flags, not from a nested section.
            mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMaxAlert = jsonReader["Mainboard"]["Temperature"]["EnableMaxAlert"];
            mainboardAlertSettings.temperatureAlertThresholdSetting.EnableMinAlert = jsonReader["Mainboard"]["Temperature"]["EnableMinAlert"];
            mainboardAlertSettings.temperatureAlertThresholdSetting.EnablePeriod = jsonReader["Mainboard"]["Temperature"]["EnablePeriod"];
            // Each threshold value here pairs with one of the enable flags above for max, min and
            // period.
            mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMax = jsonReader["Mainboard"]["Temperature"]["ThresholdMax"];
            mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMin = jsonReader["Mainboard"]["Temperature"]["ThresholdMin"];
            mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdPeriod = jsonReader["Mainboard"]["Temperature"]["ThresholdPeriod"];
        }
    }
}
