/*
 * Checks the configuration readers against the shipped HardwareMonitor.json and sample device
 * profile, and the board-string check. One test reads every monitor section, then round-trips
 * alert settings through SetAlertSettingsToConfigFile and GetAlertSettingsFromConfigFile,
 * restoring the file in finally. Another shows readers throwing RuntimeBinderException on a
 * missing JSON member while keeping what they filled before it; the last two read a profile by
 * model and serial and run CheckBoardInfo over sample strings.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Xunit;

namespace HardwareMonitor.Tests
{
    public class ConfigFileTests
    {
        /// <summary>
        /// The partition readers fill these arrays by index, so they must exist first; 26 slots
        /// give indexes 0 through 25, and index 25 is read below.
        /// </summary>
        static ConfigFile.AlertSettings NewAlertSettings()
        {
            var alertSettings = new ConfigFile.AlertSettings();
            alertSettings.partitionAlertSettings.usageAlertSetting = new ConfigFile.GlobalAlertSetting[26];
            alertSettings.partitionAlertSettings.usageAlertThresholdSetting = new ConfigFile.AlertThresholdSetting[26];
            return alertSettings;
        }

        [Fact]
        public void MonitorSettingsAndAlertSettingsAreReadAndAlertSettingsWrittenBack()
        {
            string path = Path.Combine(Programs.BaseDirectory, "HardwareMonitor.json");
            string shipped = File.ReadAllText(path);
            try
            {
                var configFile = new ConfigFile();
                var monitor = new ConfigFile.HWMonitorSettings();
                // Every section reader takes the same parsed document by ref; the asserted values
                // are those the shipped file holds.
                dynamic json = configFile.ReadJSONConfigFile();
                configFile.ReadCPUItemSettingsFromConfigFile(ref json, ref monitor.cpuMonitorSettings);
                configFile.ReadMemoryItemSettingsFromConfigFile(ref json, ref monitor.memoryMonitorSettings);
                configFile.ReadPartitionItemSettingsFromConfigFile(ref json, ref monitor.partitionMonitorSettings);
                configFile.ReadDiskHealthItemSettingsFromConfigFile(ref json, ref monitor.diskHealthMonitorSettings);
                configFile.ReadMainboardItemSettingsFromConfigFile(ref json, ref monitor.mainboardMonitorSettings);
                configFile.ReadNetworkItemSettingsFromConfigFile(ref json, ref monitor.networkMonitorSettings);
                configFile.ReadSerialItemSettingsFromConfigFile(ref json, ref monitor.serialMonitorSettings);
                configFile.ReadCommonItemSettingsFromConfigFile(ref json, ref monitor.commonMonitorSettings);
                Assert.Equal(1, monitor.cpuMonitorSettings.cpuTemperature);
                Assert.Equal(1, monitor.mainboardMonitorSettings.mainboardPowerIndicator);
                Assert.Equal(5, monitor.commonMonitorSettings.scanInterval);
                Assert.Equal(1, monitor.commonMonitorSettings.alertOutputType);

                ConfigFile.AlertSettings alertSettings = NewAlertSettings();
                Alert.GetAlertSettingsFromConfigFile(ref alertSettings);
                Assert.Equal(90, alertSettings.cpuAlertSettings.usageAlertThresholdSetting.ThresholdMax);
                Assert.Equal(80, alertSettings.cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMax);
                Assert.Equal(70, alertSettings.mainboardAlertSettings.temperatureAlertThresholdSetting.ThresholdMax);
                Assert.Equal(1, alertSettings.partitionAlertSettings.usageAlertSetting[25].EnableAlarm);

                // Flags of 2 and 3 are stored as given and read back unchanged, not limited to 0
                // or 1.
                alertSettings.cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMin = 5;
                alertSettings.memoryAlertSettings.usageAlertSetting.EnableLog = 0;
                alertSettings.partitionAlertSettings.usageAlertThresholdSetting[2].ThresholdMax = 75;
                alertSettings.mainboardAlertSettings.powerAlertSetting.EnableAlertOutput = 0;
                alertSettings.networkAlertSettings.alertSetting.EnableAlarm = 2;
                alertSettings.diskHealthAlertSettings.alertSetting.EnableLog = 3;
                Alert.SetAlertSettingsToConfigFile(new StringBuilder(), alertSettings);

                // Reread from disk into a fresh struct, so the asserts see what the writer stored
                // rather than the values still in memory.
                ConfigFile.AlertSettings written = NewAlertSettings();
                Alert.GetAlertSettingsFromConfigFile(ref written);
                Assert.Equal(5, written.cpuAlertSettings.temperatureAlertThresholdSetting.ThresholdMin);
                Assert.Equal(0, written.memoryAlertSettings.usageAlertSetting.EnableLog);
                Assert.Equal(75, written.partitionAlertSettings.usageAlertThresholdSetting[2].ThresholdMax);
                // Entry 3 keeps its shipped 90, so only the edited partition entry changed.
                Assert.Equal(90, written.partitionAlertSettings.usageAlertThresholdSetting[3].ThresholdMax);
                Assert.Equal(0, written.mainboardAlertSettings.powerAlertSetting.EnableAlertOutput);
                Assert.Equal(2, written.networkAlertSettings.alertSetting.EnableAlarm);
                Assert.Equal(3, written.diskHealthAlertSettings.alertSetting.EnableLog);
                // Keys the writers do not touch are kept.
                Assert.Equal(5, (int)new ConfigFile().ReadJSONConfigFile()["UserSettings"]["ScanInterval"]);
            }
            finally
            {
                // The write-back changed the file on disk, so it is restored whether or not an
                // assert failed.
                File.WriteAllText(path, shipped);
            }
        }

        [Fact]
        public void AMissingSectionThrowsAndLeavesWhatWasReadBefore()
        {
            var configFile = new ConfigFile();
            // Only a CPU section exists, so reading the Memory section fails on a missing member.
            dynamic json = JsonConvert.DeserializeObject("{\"CPU\":{}}");
            var memory = new ConfigFile.MemoryMonitorSettings();
            Assert.Throws<RuntimeBinderException>(() => configFile.ReadMemoryItemSettingsFromConfigFile(ref json, ref memory));

            // Holds partition entry "0" only, so the reader fails when it reaches entry "1".
            dynamic partitions = JsonConvert.DeserializeObject(
                "{\"Partition\":{\"0\":{\"EnableAlarm\":1,\"EnableAlertOutput\":1,\"EnableLog\":1,\"EnableMaxAlert\":1," +
                "\"EnableMinAlert\":0,\"EnablePeriod\":1,\"ThresholdMax\":80,\"ThresholdMin\":0,\"ThresholdPeriod\":2}}}");
            ConfigFile.PartitionAlertSettings partitionSettings = NewAlertSettings().partitionAlertSettings;
            Assert.Throws<RuntimeBinderException>(() => configFile.ReadPartitionAlertSettingsFromConfigFile(ref partitions, ref partitionSettings));
            // Entries are filled in order and nothing is undone on failure: entry 0 keeps
            // ThresholdMax 80 from the JSON, while entry 1 stays at its default 0.
            Assert.Equal(80, partitionSettings.usageAlertThresholdSetting[0].ThresholdMax);
            Assert.Equal(0, partitionSettings.usageAlertThresholdSetting[1].ThresholdMax);
        }

        [Fact]
        public void DeviceProfileIsReadForTheModelAndSerial()
        {
            // The model and serial pick the profile entry; every asserted index and address is
            // what the sample profile holds for this pair.
            var modelInfo = new MonitorItem.ModelInfo { modelName = "BOARD1234-", serialNumber = "SERIAL1" };
            var profile = new DeviceProfile.DeviceProfileConfiguration();
            DeviceProfile.ReadDeviceProfile(modelInfo, ref profile);
            Assert.Equal("ITE-IT8786E", profile.superIO);
            Assert.Equal(46, profile.index);
            Assert.Equal(412, profile.cpuConfiguration.temperature.index);
            Assert.Equal(33, profile.memoryConfiguration.voltage.index);
            Assert.Equal(41, profile.mainboardConfiguration.temperature.index);
            Assert.Equal(2560, profile.powerIndicatorConfiguration.address);
            Assert.Equal(2561, profile.localRelayConfiguration.address);
            // The remote relay address is this machine, where the alert output tests start their
            // module.
            Assert.Equal("127.0.0.1", profile.remoteRelayConfiguration.address);
            Assert.Equal(3000, profile.remoteRelayConfiguration.timeout);

            // A known model with an unknown serial fails on a missing member, while an unknown
            // model fails earlier with FileNotFoundException, since no profile file is found for
            // it.
            var unknownSerial = new MonitorItem.ModelInfo { modelName = "BOARD1234-", serialNumber = "SERIAL9" };
            Assert.Throws<RuntimeBinderException>(() => DeviceProfile.ReadDeviceProfile(unknownSerial, ref profile));
            var unknownModel = new MonitorItem.ModelInfo { modelName = "OTHER0000-", serialNumber = "SERIAL1" };
            Assert.Throws<FileNotFoundException>(() => DeviceProfile.ReadDeviceProfile(unknownModel, ref profile));
        }

        /// <summary>
        /// Only the first string is accepted; the others lack its final digit, are all digits with
        /// a space and no dash, or have the letter X where a digit follows the dash.
        /// </summary>
        [Theory]
        [InlineData("BOARD1234-102105", true)]
        [InlineData("BOARD1234-10210", false)]
        [InlineData("12345123410210 5", false)]
        [InlineData("BOARD1234-X02105", false)]
        public void CheckBoardInfoAcceptsOnlyTheBoardStringLayout(string boardInfo, bool expected)
        {
            Assert.Equal(expected, MonitorItem.CheckBoardInfo(boardInfo));
        }
    }
}
