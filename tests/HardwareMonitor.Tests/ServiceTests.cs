/*
 * Starts the installed service under mono-service in a private mount namespace, with its config
 * rewritten so that only a few alarms can fire and with a board file that the test edits between
 * checks. The test then reads the shared-memory readings through SharedMemory and ReadMapping,
 * which open the same Global names the service publishes. It watches the relay log and the
 * event-log files that the alarms write, and it makes a new drive appear in the service's
 * namespace. Last, it checks the descriptors and access rights on the mappings. The CPU mapping
 * must be cleared before the service starts, and the service must be stopped before the final
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareMonitor.Tests
{
    /// <summary>
    /// The service as the README starts it: under mono-service, over the sample machine, with a
    /// board file that the test changes while it runs.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Opens the named mapping read-only, maps exactly Marshal.SizeOf(T) bytes and copies them
        /// into a T. It releases the view and the handle before returning, so it leaves nothing
        /// open for the later /proc fd count.
        /// </summary>
        static T ReadMapping<T>(string name)
        {
            IntPtr handle = Win32.OpenFileMapping(Win32.FileMapRead, false, name);
            IntPtr view = Win32.MapViewOfFile(handle, Win32.FileMapRead, 0, 0, Marshal.SizeOf(typeof(T)));
            T value = (T)Marshal.PtrToStructure(view, typeof(T));
            Win32.UnmapViewOfFile(view);
            MonitorItem.CloseHandle(handle);
            return value;
        }

        [Fact]
        public void ServicePublishesReadingsAndRaisesAlertsUntilStopped()
        {
            string folder = Programs.InstalledCopy();
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(folder, "HardwareMonitor.json")));
            // Turns off every alarm anywhere in the config first, so only the alarms switched back
            // on below can write events or relay lines.
            foreach (JObject alert in config.Descendants().OfType<JObject>().Where(o => o["EnableAlarm"] != null))
            {
                alert["EnableAlarm"] = 0;
            }
            config["UserSettings"]["ScanInterval"] = 1;
            // The sample board reads 45000 for the CPU, and 60000 later shows up as "60 °C", so a
            // threshold of 50 keeps the untouched sample below it.
            config["CPU"]["Temperature"]["EnableAlarm"] = 1;
            config["CPU"]["Temperature"]["ThresholdMax"] = 50;
            config["CPU"]["Temperature"]["ThresholdPeriod"] = 2;
            config["Mainboard"]["Power"]["EnableAlarm"] = 1;
            // Power, disk health and the partition alarm still log events, but EnableAlertOutput 0
            // keeps them out of the relay log, which is why the relay line count stays at 2 later.
            config["Mainboard"]["Power"]["EnableAlertOutput"] = 0;
            config["DiskHealth"]["EnableAlarm"] = 1;
            config["DiskHealth"]["EnableAlertOutput"] = 0;
            config["Partition"]["3"]["EnableAlarm"] = 1;
            // A maximum of 0 with no period fires as soon as the partition has any usage; the D:
            // event later reports "threshold : 0 %", which ties key 3 to D:.
            config["Partition"]["3"]["ThresholdMax"] = 0;
            config["Partition"]["3"]["EnablePeriod"] = 0;
            config["Partition"]["3"]["EnableAlertOutput"] = 0;
            File.WriteAllText(Path.Combine(folder, "HardwareMonitor.json"), config.ToString());
            string board = Path.Combine(folder, "board.txt");
            // The variable names the sample board; the service gets its own copy through the same
            // variable, so the edits below never touch the sample.
            string sampleBoard = File.ReadAllText(Environment.GetEnvironmentVariable("HWMON_BOARD"));
            File.WriteAllText(board, sampleBoard);

            // Readings from an earlier run must not count: the first tick overwrites these.
            var sharedMemory = new SharedMemory();
            IntPtr cpuMapping = IntPtr.Zero;
            var securityAttributes = new Win32.SECURITY_ATTRIBUTES();
            // The test creates this mapping itself and keeps it open to the end.
            sharedMemory.CreateSharedMemory(ref cpuMapping, "Global\\HardwareMonitorCpuStatus", Marshal.SizeOf(typeof(MonitorItem.MXcpuStatus)), ref securityAttributes);
            // A zeroed struct has a logicCount of 0, and the first wait below reads that as "not
            // yet written by the service".
            sharedMemory.UpdateSharedMemory(cpuMapping, new MonitorItem.MXcpuStatus());

            // unshare gives the service a private mount namespace, so the bind mount made later
            // reaches only the service. -d: sets mono-service's working folder and -l: its lock
            // file.
            var startInfo = new ProcessStartInfo("unshare", "-m --propagation private mono-service --debug -d:" + folder + " -l:" + Path.Combine(folder, "lock") + " HardwareMonitorService.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            startInfo.EnvironmentVariables["HWMON_BOARD"] = board;
            startInfo.EnvironmentVariables["HWMON_RELAY_LOG"] = Path.Combine(folder, "relay.log");
            // With the local: type, Mono writes event-log entries as files under folder/eventlog,
            // which the events reader below joins into one string.
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
            var output = new StringBuilder();
            Process service = Process.Start(startInfo);
            // Output lines arrive on another thread, so each append is locked. The collected text
            // is shown only if the service fails to exit in time.
            service.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            // Both readers return empty results until the service first writes, so the waits can
            // poll them from the start.
            Func<string> events = () => string.Join("\n", Directory.Exists(Path.Combine(folder, "eventlog"))
                ? Directory.GetFiles(Path.Combine(folder, "eventlog"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText) : new string[0]);
            Func<string[]> relay = () => File.Exists(Path.Combine(folder, "relay.log")) ? File.ReadAllLines(Path.Combine(folder, "relay.log")) : new string[0];
            try
            {
                var cpu = new MonitorItem.MXcpuStatus();
                // The Intel RAID volumes are the last reading of a tick.
                Programs.WaitFor(() => { SharedMemory.GetCpuStatusFromSharedMemory(ref cpu); return cpu.logicCount > 0; }, 60);
                int intelRaidCount = 0;
                // A count of 1 shows that the last writer of the tick has run, so the mappings
                // read below all come from a finished tick.
                Programs.WaitFor(() => { sharedMemory.GetIntelRaidCountFromSharedMemory(ref intelRaidCount); return intelRaidCount == 1; });
                Assert.Equal((uint)Environment.ProcessorCount, cpu.logicCount);
                Assert.Equal(45000, cpu.temperature);
                Assert.Equal(1100, cpu.coreVoltage);

                var memory = new MonitorItem.MXMemoryStatus();
                SharedMemory.GetMemoryStatusFromSharedMemory(ref memory);
                Assert.True(memory.totalSizeInMegaBytes > 0);
                var mainboard = new MonitorItem.MXMainboardStatus();
                SharedMemory.GetMainboardStatusFromSharedmemory(ref mainboard);
                Assert.Equal(38000, mainboard.temperature);
                Assert.Equal(3, mainboard.powerIndicator);

                var diskStatus = new MonitorItem.MXDiskStatus
                {
                    partitionStatus = new MonitorItem.MXPartitionStatus[26],
                    diskInfo = new MonitorItem.MXDiskInfo[16]
                };
                SharedMemory.GetPartitionStatusFromSharedMemory(ref diskStatus);
                Assert.Equal("C:\\", diskStatus.partitionStatus[0].drive);
                var diskCount = new MonitorItem.MXDiskItemCount();
                SharedMemory.GetDiskItemCountFromSharedMemory(ref diskCount);
                Assert.Equal(2, diskCount.physicalDiskCount);
                SharedMemory.GetDiskInfoFromSharedMemory(ref diskStatus);
                Assert.Equal("DISK1SERIAL02", diskStatus.diskInfo[1].serialNumber);
                Assert.Equal(2u, diskStatus.diskInfo[1].slotStatus);

                var network = new MonitorItem.MXNetworkStatus { lanPortStatus = new List<MonitorItem.MXNetworkItemStatus>() };
                SharedMemory.GetNetworkStatusFromSharedMemory(ref network);
                Assert.Equal("eth0", network.lanPortStatus.Single().netConnectionID);
                Assert.Equal(1u, network.lanPortStatus[0].connectionStatus);
                // Starting at 7 makes the later check for 0 prove that the read overwrote the
                // field.
                var serial = new MonitorItem.MXSerialStatus { eachPortInUse = 7 };
                SharedMemory.GetSerialPortStatusFromSharedMemory(ref serial);
                Assert.Equal(0u, serial.eachPortInUse);
                // These two mappings are read straight by name through ReadMapping rather than
                // through SharedMemory.
                Assert.Equal("Volume_0000", ReadMapping<MonitorItem.MXraidStatus>("Global\\HardwareMonitorRAIDStatus0").volumeName);
                Assert.Equal(1, ReadMapping<int>("Global\\HardwareMonitorRAIDItemCount"));
                Assert.Equal(1, intelRaidCount);
                MonitorItem.MXRaidDisk[] raidDisks = null;
                sharedMemory.GetIntelRaidDiskStatusFromSharedMemory(0, ref raidDisks);
                Assert.Equal(new[] { "0-0-0-0", "0-1-0-0" }, raidDisks.Select(d => d.diskID));
                Assert.Equal(new[] { "DISK0SERIAL01", "DISK1SERIAL02" }, raidDisks.Select(d => d.serialNumber));
                Assert.Equal(new[] { 0, 1 }, raidDisks.Select(d => d.drivePort));
                Assert.All(raidDisks, d => Assert.Equal((int)RAIDStatusLib.RAIDStatusParser.Disk_Status.DS_Normal, d.diskStatus));

                var alertSettings = new ConfigFile.AlertSettings();
                // These are fresh settings, not the service's. EnableAlarm 2 on disk health still
                // yields enableAlert 0 and 1 on network yields 1, with one entry per disk named by
                // serial, followed by eth0.
                alertSettings.diskHealthAlertSettings.alertSetting.EnableAlarm = 2;
                alertSettings.networkAlertSettings.alertSetting.EnableAlarm = 1;
                var alertSettingList = new List<Alert.AlertSetting>();
                Alert.PrepareDiskHealthAlertSetting(alertSettings.diskHealthAlertSettings, ref alertSettingList);
                Alert.PrepareNetworkAlertSetting(alertSettings.networkAlertSettings, ref alertSettingList);
                Assert.Equal(new[] { "DISK0SERIAL01", "DISK1SERIAL02", "eth0" }, alertSettingList.Select(a => a.friendlyName));
                Assert.Equal(new[] { 0, 1, 1 }, alertSettingList.Select(a => a.alertItemSetting.enableAlert));

                // Over the threshold for the grace period: Start once; back under it: Stop.
                File.WriteAllText(board, sampleBoard.Replace("register 412  45000", "register 412  60000"));
                // Exactly one line, not one per tick, shows that Start is sent once while the
                // reading stays high across several ticks.
                Programs.WaitFor(() => relay().Length == 1);
                Assert.Equal(new[] { "BOARD1234 1" }, relay());
                Assert.Contains("CPU Temperature : 60 °C over the threshold : 50 °C.", events());
                File.WriteAllText(board, sampleBoard);
                // Restoring the sample brings the reading back under 50, which appends the Stop
                // line after the Start line.
                Programs.WaitFor(() => relay().Length == 2);
                Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 0" }, relay());

                // Power indicator 3 becomes 1, and DISK0SERIAL01's value goes from 0 to 4; both
                // events are logged, and the relay count staying at 2 shows neither reaches the
                // relay log.
                File.WriteAllText(board, sampleBoard.Replace("register 2560 3", "register 2560 1")
                    .Replace("DISK0SERIAL01  256    0", "DISK0SERIAL01  256    4"));
                Programs.WaitFor(() => events().Contains("Mainboard power 2 lost. ") && events().Contains("DISK0SERIAL01."));
                Assert.Contains("Mainboard power 2 lost. ", events());
                Assert.Contains("Getting the disk health status error messages from disk : DISK0SERIAL01.", events());
                Assert.Equal(2, relay().Length);

                // A new drive, D:, in the service's own mount namespace reloads the alert settings
                // and the checkers, and D:'s settings then apply.
                Assert.DoesNotContain("D:\\ partition usage", events());
                // nsenter joins the service's mount namespace by its process id, so the bind mount
                // of / onto folder/drive is made only there.
                Programs.Shell(folder, "mkdir drive && nsenter -t " + service.Id + " -m mount --bind / " + Path.Combine(folder, "drive"));
                Programs.WaitFor(() => events().Contains("D:\\ partition usage"));
                // The percentage depends on the host's root filesystem, so a pattern is used; the
                // threshold of 0 comes from partition key 3.
                Assert.Matches(@"D:\\ partition usage : \d+ % over the threshold : 0 %\.", events());
                SharedMemory.GetPartitionStatusFromSharedMemory(ref diskStatus);
                Assert.Equal(new[] { "C:\\", "D:\\" }, diskStatus.partitionStatus.Take(2).Select(p => p.drive));

                // The readers close every handle they open: only the test's own CPU mapping is open.
                Assert.Equal("1", Programs.Shell(folder, "ls -l /proc/" + Process.GetCurrentProcess().Id + "/fd | grep -c Global.HardwareMonitor").Trim());
                // Another user may read the readings but not change them.
                Assert.Equal("readable\nread-only\n", Programs.Shell(folder, "setpriv --reuid=65534 --regid=65534 --clear-groups sh -c '" +
                    "cat /dev/shm/Global.HardwareMonitorMemoryStatus > /dev/null && echo readable; (echo >> /dev/shm/Global.HardwareMonitorMemoryStatus) 2>/dev/null || echo read-only'"));
            }
            finally
            {
                // Runs even when an assertion above fails, so the service never outlives the test;
                // if it takes longer than 20 seconds to exit, its captured output becomes the
                // failure message.
                Programs.Shell(folder, "kill -TERM " + service.Id);
                Assert.True(service.WaitForExit(20000), output.ToString());
            }

            // With the service stopped its mappings are gone, and a reader keeps what it had.
            var keptMemory = new MonitorItem.MXMemoryStatus { totalSizeInMegaBytes = 7 };
            // The value 7 surviving the read shows that the reader leaves the struct untouched
            // once the mapping is gone.
            SharedMemory.GetMemoryStatusFromSharedMemory(ref keptMemory);
            Assert.Equal(7u, keptMemory.totalSizeInMegaBytes);
        }
    }
}
