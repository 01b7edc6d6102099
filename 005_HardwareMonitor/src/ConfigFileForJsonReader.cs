/*
 * Copies the memory-usage alert options from a parsed JSON config into a MemoryAlertSettings
 * value. Nine integers are read from the "Memory"/"Usage" object. Three go into the usage alert
 * setting and six into the usage threshold setting.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace HardwareMonitor
{
  public partial class ConfigFile
  {
    /// <summary>
    /// Both parameters are ref, so the values land in the caller's own MemoryAlertSettings and not
    /// in a copy. Every key must exist under "Memory"/"Usage", because nothing here supplies
    /// defaults.
    /// </summary>
    public void ReadMemoryAlertSettingsFromConfigFile(ref dynamic jsonReader, ref MemoryAlertSettings memoryAlertSettings)
    {
      // Each ref local aliases a field of memoryAlertSettings, so writing through it changes that
      // field directly. Fields are written one by one, so if a later read fails, the earlier
      // fields keep their new values.
      ref GlobalAlertSetting usageSetting            = ref memoryAlertSettings.usageAlertSetting;
      usageSetting.EnableAlarm                       = (int)jsonReader["Memory"]["Usage"]["EnableAlarm"];
      ref GlobalAlertSetting usageSetting2           = ref memoryAlertSettings.usageAlertSetting;
      usageSetting2.EnableAlertOutput                = (int)jsonReader["Memory"]["Usage"]["EnableAlertOutput"];
      ref GlobalAlertSetting usageSetting3           = ref memoryAlertSettings.usageAlertSetting;
      usageSetting3.EnableLog                        = (int)jsonReader["Memory"]["Usage"]["EnableLog"];
      // The threshold fields come from the same JSON object as the three flags above, since they
      // share the "Usage" key.
      ref AlertThresholdSetting thresholdUsage       = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage.EnableMaxAlert                  = (int)jsonReader["Memory"]["Usage"]["EnableMaxAlert"];
      ref AlertThresholdSetting thresholdUsage2      = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage2.EnableMinAlert                 = (int)jsonReader["Memory"]["Usage"]["EnableMinAlert"];
      ref AlertThresholdSetting thresholdUsage3      = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage3.EnablePeriod                   = (int)jsonReader["Memory"]["Usage"]["EnablePeriod"];
      ref AlertThresholdSetting thresholdUsage4      = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage4.ThresholdMax                   = (int)jsonReader["Memory"]["Usage"]["ThresholdMax"];
      ref AlertThresholdSetting thresholdUsage5      = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage5.ThresholdMin                   = (int)jsonReader["Memory"]["Usage"]["ThresholdMin"];
      ref AlertThresholdSetting thresholdUsage6      = ref memoryAlertSettings.usageAlertThresholdSetting;
      thresholdUsage6.ThresholdPeriod                = (int)jsonReader["Memory"]["Usage"]["ThresholdPeriod"];
    }
  }
}
