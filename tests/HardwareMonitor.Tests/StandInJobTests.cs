/*
 * Calls the program's WMI, RAID CLI, diskpart, INI, partition, sensor and memory code directly in
 * the test process, where environment variables point each of them at files of a sample machine,
 * and checks the values that come back. WithMachineFile swaps one such file for an edited copy for
 * the length of an action and then puts the variable back; nesting it changes two files at once.
 * Only the GetCLIToolPath test runs a built program, in an installed copy whose device profile it
 * edits between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RAIDStatusLib;
using Selmeria.SystemManagement;
using Xunit;

namespace HardwareMonitor.Tests
{
    /// <summary>
    /// The jobs that reach Windows, the RAID CLI and diskpart, here through the stand-ins that
    /// stubs/run puts in front, over the sample machine in stubs/machine.
    /// </summary>
    public class StandInJobTests
    {
        /// <summary>
        /// MONO_PATH is taken as the folder holding the rstcli executables copied below.
        /// </summary>
        static readonly string StubsBin = Environment.GetEnvironmentVariable("MONO_PATH");
        /// <summary>
        /// HWMON_WMI names wmi.json, and its folder is taken as the one holding every sample file
        /// used here, such as raid.txt and volumes.txt.
        /// </summary>
        static readonly string Machine = Path.GetDirectoryName(Environment.GetEnvironmentVariable("HWMON_WMI"));

        /// <summary>
        /// Points a stand-in at a changed copy of a sample machine file while the action runs.
        /// </summary>
        static void WithMachineFile(string variable, string sampleFile, Func<string, string> change, Action action)
        {
            // Each call gets its own scratch folder, and the copy keeps the sample's file name, so
            // the code reading it sees the same name.
            string file = Path.Combine(Programs.ScratchFolder(), sampleFile);
            File.WriteAllText(file, change(File.ReadAllText(Path.Combine(Machine, sampleFile))));
            Environment.SetEnvironmentVariable(variable, file);
            try
            {
                action();
            }
            finally
            {
                // Resets the variable to the sample file rather than to whatever it held before,
                // so each nested call restores its own variable.
                Environment.SetEnvironmentVariable(variable, Path.Combine(Machine, sampleFile));
            }
        }

        [Fact]
        public void GetCLIToolPathCopiesTheRaidCliOfTheDriverVersion()
        {
            string folder = Programs.InstalledCopy();
            // The run then reports driver version 15.2.0.1020 and this file as originFileName, and
            // rstcli.exe must equal it byte for byte, so the program picks the CLI by that
            // version.
            File.Copy(Path.Combine(StubsBin, "rstcli64_15.2.exe"), Path.Combine(folder, "rstcli64_15.2.exe"));
            string output = Programs.Mono(folder, "GetCLIToolPath.exe", "", out int exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("Model Name: BOARD1234-, Serial Number: SERIAL1", output);
            Assert.Contains("driver version: 15.2.0.1020", output);
            Assert.Contains("originFileName: rstcli64_15.2.exe", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubsBin, "rstcli64_15.2.exe")), File.ReadAllBytes(Path.Combine(folder, "rstcli.exe")));

            string profile = Path.Combine(folder, "DeviceProfile", "DeviceProfile[BOARD1234-].json");
            string shipped = File.ReadAllText(profile);
            // Changing only the device ID gives "Not Raid mode"; replacing the whole ID string
            // with None gives "Device does not support Raid.". The four backslashes in the C#
            // literal match one JSON-escaped backslash in the profile.
            File.WriteAllText(profile, shipped.Replace("DEV_2822", "DEV_0000"));
            Assert.Contains("Not Raid mode", Programs.Mono(folder, "GetCLIToolPath.exe", "", out exitCode));
            File.WriteAllText(profile, shipped.Replace("PCI\\\\VEN_8086&DEV_2822", "None"));
            Assert.Contains("Device does not support Raid.", Programs.Mono(folder, "GetCLIToolPath.exe", "", out exitCode));
        }

        [Fact]
        public void RaidStatusComesFromTheRaidCli()
        {
            var parser = new RAIDStatusParser();
            Assert.True(parser.CheckRaidMode());

            var levels = new List<int>();
            var states = new List<int>();
            var names = new List<string>();
            // The three lists are filled in step, one entry per volume; the sample has a single
            // volume with level 1, state 1 and the name Volume_0000.
            parser.GetIntelFakeRaidInfo(ref levels, ref states, ref names);
            Assert.Equal(new[] { 1 }, levels);
            Assert.Equal(new[] { 1 }, states);
            Assert.Equal(new[] { "Volume_0000" }, names);

            var volumes = new List<RAIDStatusParser.IntelRaidStatus>();
            parser.GetTotalIntelRaidStatusByIntelCli(ref volumes);
            Assert.Equal("Volume_0000", volumes.Single().volumeName);
            Assert.Equal(new[] { "0-0-0-0", "0-1-0-0" }, volumes[0].raidDisk.Select(d => d.diskID));
            Assert.All(volumes[0].raidDisk, d => Assert.Equal(1, d.diskStatus));

            var arrays = new List<RAIDStatusParser.RaidStruct>();
            parser.GetIntelRaidStructInfoByRstCli(ref arrays);
            Assert.Equal("Array_0000", arrays.Single().arrayName);
            Assert.Equal("Volume_0000", arrays[0].volumeName);
            Assert.Equal(1, arrays[0].raidMode);
            Assert.Equal(new[] { "DISK0SERIAL01", "DISK1SERIAL02" }, arrays[0].raidDisk.Select(d => d.serialNumber));

            Assert.Equal(RAIDStatusParser.Raid_Status.RS_Normal, parser.GetRaidStateByRstCli("Volume_0000"));
            Assert.Equal(RAIDStatusParser.Disk_Status.DS_Normal, parser.GetSubDiskStateByRstCli("0-1-0-0"));

            // A degraded volume with a missing disk.
            WithMachineFile("HWMON_RAID", "raid.txt", raid => raid.Replace("466 GB | Normal | Yes", "466 GB | Degraded | Yes")
                .Replace("DISK1SERIAL02 | 466 GB | Normal", "DISK1SERIAL02 | 466 GB | Missing"), () =>
            {
                // The same parser instance now reports Degraded and Missing, so it reads the CLI
                // output again on each call instead of keeping what it read above.
                Assert.Equal(RAIDStatusParser.Raid_Status.RS_Degraded, parser.GetRaidStateByRstCli("Volume_0000"));
                Assert.Equal(RAIDStatusParser.Disk_Status.DS_Missing, parser.GetSubDiskStateByRstCli("0-1-0-0"));
                var raidStatus = new List<MonitorItem.MXraidStatus>();
                MonitorItem.GetRaidStatusFromDevice(ref raidStatus);
                // A degraded volume shows up as raidRedundancyStatus 0 in MonitorItem's struct.
                Assert.Equal(0, raidStatus.Single().raidRedundancyStatus);
            });
        }

        [Fact]
        public void SoftwareRaidComesFromDiskpartWithoutAnIntelController()
        {
            // Replacing the controller IDs in wmi.json takes away the controller that the RAID CLI
            // path needs, so the status comes from the volume list, which gains a healthy mirror E
            // and a failed stripe F.
            WithMachineFile("HWMON_WMI", "wmi.json", wmi => wmi.Replace("VEN_8086&DEV_2822&SUBSYS_00008086", "VEN_1000&DEV_0001&SUBSYS_00001000"), () =>
            WithMachineFile("HWMON_VOLUMES", "volumes.txt", volumes => volumes + "\nE | Data | NTFS | Mirror | 100 GB | Healthy\nF | Scratch | NTFS | Stripe | 50 GB | Failed\n", () =>
            {
                new RAIDStatusParser();
                var raidStatus = new List<MonitorItem.MXraidStatus>();
                MonitorItem.GetRaidStatusFromDevice(ref raidStatus);
                // Only the two added volumes come back, in listed order: Mirror gives raidMode 1
                // and Stripe 0, while Healthy gives redundancy 1 and Failed 0.
                Assert.Equal(new[] { 1, 0 }, raidStatus.Select(r => r.raidMode));
                Assert.Equal(new[] { 1, 0 }, raidStatus.Select(r => r.raidRedundancyStatus));
                Assert.All(raidStatus, r => Assert.StartsWith("SW_Raid_Volume_", r.volumeName));
            }));
        }

        [Fact]
        public void MachineFactsComeFromWmi()
        {
            var bios = new List<string> { "kept" };
            WMI.GetWMIValue("Win32_BIOS", "SMBIOSBIOSVersion", ref bios);
            // Both queries leave two entries, so the plain class name and the WHERE form return
            // the same result here.
            Assert.Equal(2, bios.Count);
            WMI.GetWMIValue("Win32_BIOS WHERE 1=1", "SMBIOSBIOSVersion", ref bios);
            Assert.Equal(2, bios.Count);
            // An instance without the value adds an empty entry.
            var connections = new List<string>();
            WMI.GetWMIValue("Win32_NetworkAdapter", "NetConnectionID", ref connections);
            Assert.Equal(new[] { "eth0", "", "vEthernet" }, connections);

            string deviceName = string.Empty;
            MonitorItem.GetDeviceName(ref deviceName);
            Assert.Equal("BOARD1234", deviceName);
            var biosVersion = new StringBuilder();
            MonitorItem.GetBiosVersion(ref biosVersion);
            // GetBiosVersion returns the same text as the second entry of that list.
            Assert.Equal(bios[1], biosVersion.ToString());

            var adapters = new List<string> { "stale" };
            // Only eth0 comes back: the stale entry is gone, and neither the empty nor the
            // vEthernet connection from the adapter query is counted.
            MonitorItem.GetPhysicalNetworkAdapters(ref adapters);
            Assert.Equal(new[] { "eth0" }, adapters);

            var modelInfo = new MonitorItem.ModelInfo();
            MonitorItem.GetModelInfo(ref modelInfo);
            Assert.Equal("BOARD1234-", modelInfo.modelName);
            Assert.Equal("SERIAL1", modelInfo.serialNumber);
            // A board string that fails CheckBoardInfo falls back to the computer's model.
            WithMachineFile("HWMON_WMI", "wmi.json", wmi => wmi.Replace("BOARD1234-102105", "BOARD1234-1021"), () =>
            {
                // With the board string cut short, the model name loses its trailing hyphen and
                // the serial becomes SERIAL0 instead of SERIAL1.
                MonitorItem.GetModelInfo(ref modelInfo);
                Assert.Equal("BOARD1234", modelInfo.modelName);
                Assert.Equal("SERIAL0", modelInfo.serialNumber);
            });
        }

        [Fact]
        public void IniValuesAreWrittenAndRead()
        {
            // A fresh current directory means no Custom.ini exists yet, so the first read gives an
            // empty string. The change lasts for the rest of the run, which is safe only because
            // parallel tests are off for the assembly.
            Directory.SetCurrentDirectory(Programs.ScratchFolder());
            var setupIni = new SetupIni();
            Assert.Equal("", setupIni.IniReadValue("Alert Start", "FileName", "Custom.ini"));
            setupIni.IniWriteValue("Alert Start", "FileName", "alert.sh", "Custom.ini");
            setupIni.IniWriteValue("Alert Stop", "FileName", "clear.sh", "Custom.ini");
            Assert.Equal("alert.sh", setupIni.IniReadValue("Alert Start", "FileName", "Custom.ini"));
            Assert.Equal("clear.sh", setupIni.IniReadValue("Alert Stop", "FileName", "Custom.ini"));
        }

        [Fact]
        public void PartitionUsageOfDriveC()
        {
            var diskStatus = new MonitorItem.MXDiskStatus { partitionStatus = new MonitorItem.MXPartitionStatus[26] };
            MonitorItem.GetPartitionStatusFromDevice(ref diskStatus);
            // stat -f on / gives total blocks and block size. For example, 1000000 blocks of 4096
            // bytes is 4096000000 bytes, and /1024/1024 with integer division gives 3906 MB, the
            // figure expected for C:.
            string[] root = Programs.Shell("/", "stat -f -c '%b %S' /").Split(' ');
            Assert.Equal("C:\\", diskStatus.partitionStatus[0].drive);
            Assert.Equal((uint)(long.Parse(root[0]) * long.Parse(root[1]) / 1024 / 1024), diskStatus.partitionStatus[0].totalSizeInMegaBytes);

            var alertSettings = new ConfigFile.PartitionAlertSettings
            {
                usageAlertSetting = new ConfigFile.GlobalAlertSetting[26],
                usageAlertThresholdSetting = new ConfigFile.AlertThresholdSetting[26]
            };
            // Only slot 2 gets a threshold, and it appears on the first entry, C:. The settings
            // arrays therefore put C: at index 2, while the prepared list starts with C:.
            alertSettings.usageAlertThresholdSetting[2].ThresholdMax = 77;
            var alertSettingList = new List<Alert.AlertSetting>();
            Alert.PreparePartitionUsageAlertSetting(alertSettings, ref alertSettingList);
            Assert.Equal("C:\\ partition usage", alertSettingList[0].friendlyName);
            Assert.Equal(77, alertSettingList[0].alertItemSetting.maxThresholdValue);
        }

        [Fact]
        public void SensorsTakeTheProfileOffsetAndUnsupportedOnesReadMinusOne()
        {
            var profile = new DeviceProfile.DeviceProfileConfiguration();
            DeviceProfile.ReadDeviceProfile(new MonitorItem.ModelInfo { modelName = "BOARD1234-", serialNumber = "SERIAL1" }, ref profile);
            // With an offset of 5000, the expected temperature is 40000, which is 5000 below the
            // 45000 the service test reads over the same sample board.
            profile.cpuConfiguration.temperature.offset = 5000;
            profile.cpuConfiguration.voltage.supported = 0;
            profile.mainboardConfiguration.temperature.supported = 0;
            profile.powerIndicatorConfiguration.supported = 0;
            // The CPU counter is set up before the first read, as the memory test does for its own
            // counter.
            MonitorItem.InitializeCPUCounter();
            var cpu = new MonitorItem.MXcpuStatus();
            MonitorItem.GetCpuStatusFromDevice(profile, ref cpu);
            Assert.Equal(40000, cpu.temperature);
            Assert.Equal(-1, cpu.coreVoltage);

            // powerIndicator starts at 7 and must still be 7, so with the indicator unsupported
            // the read leaves the field alone. The unsupported temperature reads -1, while the 5V
            // reading still gives 5000.
            var mainboard = new MonitorItem.MXMainboardStatus { powerIndicator = 7 };
            MonitorItem.GetMainboardStatusFromDevice(profile, ref mainboard);
            Assert.Equal(-1, mainboard.temperature);
            Assert.Equal(5000, mainboard.voltage5V);
            Assert.Equal(7, mainboard.powerIndicator);
        }

        [Fact]
        public void MemoryTotalComesFromGlobalMemoryStatusEx()
        {
            MonitorItem.InitializeMemoryPerformanceCounter();
            var memoryStatus = new MonitorItem.MXMemoryStatus();
            MonitorItem.GetMemoryStatusFromDevice(new DeviceProfile.DeviceProfileConfiguration(), ref memoryStatus);
            // MemTotal is in kB. For example, 16318480 kB / 1024 is 15936 MB after integer
            // division, and that must equal the total that GetMemoryStatusFromDevice reports.
            string memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            ulong kiloBytes = ulong.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            Assert.Equal((uint)(kiloBytes / 1024), memoryStatus.totalSizeInMegaBytes);
            // A default profile leaves memory voltage unsupported, so it reads -1.
            Assert.Equal(-1, memoryStatus.memoryVoltage);
        }
    }
}
