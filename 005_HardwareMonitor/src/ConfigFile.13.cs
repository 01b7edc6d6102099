/*
 * Copies the usage alarm flags and thresholds of 26 partitions into a dynamic JSON tree, under
 * "Partition" keyed by the index as a decimal string, changing the caller's object in place.
 */
using Newtonsoft.Json;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// Only leaf fields are assigned, so the "Partition" node and its numbered children must
        /// already exist in jsonReader.
        /// </summary>
        public void WritePartitionAlertSettingsToConfigFile(ref dynamic jsonReader, PartitionAlertSettings partitionAlertSettings)
        {
            // Both settings arrays need at least 26 entries or indexing throws; index 3 writes
            // under the key "3".
            for (int index = 0; index < 26; ++index)
            {

                // ----- Partition Alert Settings ----- //
                
                /// 水位告警
                jsonReader["Partition"][index.ToString()]["EnableAlarm"]                    = partitionAlertSettings.usageAlertSetting[index].EnableAlarm;
                // Flags from usageAlertSetting are copied unchanged.
                jsonReader["Partition"][index.ToString()]["EnableAlertOutput"]              = partitionAlertSettings.usageAlertSetting[index].EnableAlertOutput;
                jsonReader["Partition"][index.ToString()]["EnableLog"]                      = partitionAlertSettings.usageAlertSetting[index].EnableLog;

                
                /// 水位範圍告警
                jsonReader["Partition"][index.ToString()]["EnableMaxAlert"]                 = partitionAlertSettings.usageAlertThresholdSetting[index].EnableMaxAlert;  // 正規化水位高於設定值時需要告警
                jsonReader["Partition"][index.ToString()]["EnableMinAlert"]                 = partitionAlertSettings.usageAlertThresholdSetting[index].EnableMinAlert;  // 正規化水位低於設定值時需要告警
                jsonReader["Partition"][index.ToString()]["EnablePeriod"]                   = partitionAlertSettings.usageAlertThresholdSetting[index].EnablePeriod;    // 判別高於設定值的連續時間

                // Thresholds are written as given, with no range check and no check that
                // ThresholdMin stays below ThresholdMax.
                jsonReader["Partition"][index.ToString()]["ThresholdMax"]                   = partitionAlertSettings.usageAlertThresholdSetting[index].ThresholdMax;    // 設定 "水位高於此值" 的門檻值
                jsonReader["Partition"][index.ToString()]["ThresholdMin"]                   = partitionAlertSettings.usageAlertThresholdSetting[index].ThresholdMin;    // 設定 "水位低於此值" 的門檻值
                jsonReader["Partition"][index.ToString()]["ThresholdPeriod"]                = partitionAlertSettings.usageAlertThresholdSetting[index].ThresholdPeriod; // 設定 "告警檢查的退避時間" (glitch period)
            }
        }
    }
}
