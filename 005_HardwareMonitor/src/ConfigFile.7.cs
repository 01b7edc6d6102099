/*
 * Copies per-partition usage alert settings from a parsed JSON config into a
 * PartitionAlertSettings value. Slots 0 through 25 are read from the "Partition" object, keyed by
 * the slot index as a string. Each slot fills both the alert-switch array and the threshold array
 * at that index.
 */
using Newtonsoft.Json;

namespace HardwareMonitor
{
	public partial class ConfigFile
	{

		/// <summary>
		/// Both arrays in partitionAlertSettings need at least 26 elements, and each JSON value is
		/// cast to int.
		/// </summary>
		public void ReadPartitionAlertSettingsFromConfigFile(ref dynamic jsonReader,ref ConfigFile.PartitionAlertSettings partitionAlertSettings)
		{
			for (int i = 0; i < 26; i++)
			{
				// This is a ref local, so each assignment updates the array element in place; for
				// index 3 the values come from jsonReader["Partition"]["3"].
				ref ConfigFile.GlobalAlertSetting reference = ref partitionAlertSettings.usageAlertSetting[i];
				reference.EnableAlarm = (int)jsonReader["Partition"][i.ToString()]["EnableAlarm"];
				reference = ref partitionAlertSettings.usageAlertSetting[i];
				reference.EnableAlertOutput = (int)jsonReader["Partition"][i.ToString()]["EnableAlertOutput"];
				reference = ref partitionAlertSettings.usageAlertSetting[i];
				reference.EnableLog = (int)jsonReader["Partition"][i.ToString()]["EnableLog"];
				// The max, min and period thresholds and their enable flags come from the same
				// JSON object as the switches above.
				ref ConfigFile.AlertThresholdSetting thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.EnableMaxAlert = (int)jsonReader["Partition"][i.ToString()]["EnableMaxAlert"];
				thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.EnableMinAlert = (int)jsonReader["Partition"][i.ToString()]["EnableMinAlert"];
				thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.EnablePeriod = (int)jsonReader["Partition"][i.ToString()]["EnablePeriod"];
				thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.ThresholdMax = (int)jsonReader["Partition"][i.ToString()]["ThresholdMax"];
				thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.ThresholdMin = (int)jsonReader["Partition"][i.ToString()]["ThresholdMin"];
				thresholdReference = ref partitionAlertSettings.usageAlertThresholdSetting[i];
				thresholdReference.ThresholdPeriod = (int)jsonReader["Partition"][i.ToString()]["ThresholdPeriod"];
			}
		}
	}

}
