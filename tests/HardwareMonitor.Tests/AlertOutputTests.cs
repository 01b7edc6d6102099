/*
 * Drives the service's value checkers and alert outputs, then checks what reaches the outside:
 * lines in the relay log named by HWMON_RELAY_LOG, System event log warnings, a script's output
 * file and a remote I/O module's standard output. Each test rewrites AlertOutputType in
 * HardwareMonitor.json, builds alerts with Setting and feeds readings to a ValueCheckerController.
 * The constructor keeps the shipped JSON text and Dispose writes it back, and xUnit builds a new
 * instance for each test, so every test starts from the shipped config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HardwareMonitorService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HardwareMonitor.Tests
{
    /// <summary>
    /// The checkers the service registers for each enabled alert, and the alert outputs that
    /// Start and Stop drive, through the sample machine's stand-ins.
    /// </summary>
    public class AlertOutputTests : IDisposable
    {
        /// <summary>
        /// The constructor publishes this path in HWMON_RELAY_LOG, and every relay assertion reads
        /// it back through Relay.
        /// </summary>
        readonly string relayLog = Path.Combine(Programs.ScratchFolder(), "relay.log");
        readonly string configPath = Path.Combine(Programs.BaseDirectory, "HardwareMonitor.json");
        readonly string shippedConfig;
        /// <summary>
        /// Lower bound for Warnings, so entries logged before this test began are ignored; entries
        /// from earlier checkers in the same test still count.
        /// </summary>
        readonly DateTime started = DateTime.Now;

        public AlertOutputTests()
        {
            shippedConfig = File.ReadAllText(configPath);
            Environment.SetEnvironmentVariable("HWMON_RELAY_LOG", relayLog);
        }

        public void Dispose()
        {
            File.WriteAllText(configPath, shippedConfig);
        }

        void UseAlertOutputType(int alertOutputType)
        {
            // Always starts from the shipped text rather than the current file, so each call
            // changes only AlertOutputType.
            JObject config = JObject.Parse(shippedConfig);
            config["UserSettings"]["AlertOutputType"] = alertOutputType;
            File.WriteAllText(configPath, config.ToString());
        }

        string[] Relay() => File.Exists(relayLog) ? File.ReadAllLines(relayLog) : new string[0];

        /// <summary>
        /// Counts depend on each logged alert being its own Warning entry in the System log.
        /// </summary>
        string[] Warnings() => new EventLog("System").Entries.Cast<EventLogEntry>()
            .Where(e => e.TimeGenerated >= started && e.EntryType == EventLogEntryType.Warning).Select(e => e.Message).ToArray();

        /// <summary>
        /// Switches on alert, log and relay output with unit "%"; a period of 0 leaves the period
        /// alert off, while 2 turns it on with periodThresholdValue 2. Thresholds are left to the
        /// caller.
        /// </summary>
        static Alert.AlertSetting Setting(Alert.HardwareMonitorItem item, string friendlyName, int period = 0)
        {
            var alert = new Alert.AlertSetting { item = item, friendlyName = friendlyName, unit = "%" };
            alert.alertItemSetting.enableAlert = 1;
            alert.alertItemSetting.enableLog = 1;
            alert.alertItemSetting.enableRelayOutput = 1;
            alert.alertItemSetting.enablePeriodAlert = period > 0 ? 1 : 0;
            alert.alertItemSetting.periodThresholdValue = period;
            return alert;
        }

        static void Check(ValueCheckerController controller, params int[] values)
        {
            // Every value goes to monitor index 0 and gets its own CheckValue, so each value is a
            // separate scan.
            foreach (int value in values)
            {
                controller.UpdateMonitorValue(0, value);
                controller.CheckValue();
            }
        }

        [Fact]
        public void ThresholdsStartAfterTheGracePeriodOnceAndStopWhenClear()
        {
            UseAlertOutputType(1);
            var controller = new ValueCheckerController();
            Alert.AlertSetting usage = Setting(Alert.HardwareMonitorItem.CPUUsage, "CPU Utilization", period: 2);
            usage.alertItemSetting.enableMaxAlert = 1;
            usage.alertItemSetting.maxThresholdValue = 80;
            usage.alertItemSetting.enableMinAlert = 1;
            usage.alertItemSetting.minThresholdValue = 10;
            controller.AddTriggerAlert(new NormalValueChecker { _triggerAlert = usage });

            // With a period of 2, a single reading of 95 over the maximum 80 relays nothing yet.
            Check(controller, 95);
            Assert.Empty(Relay());
            Check(controller, 95, 95);
            // After three readings of 95 there is exactly one start line, so staying over the
            // threshold does not start the output again.
            Assert.Equal(new[] { "BOARD1234 1" }, Relay());
            // A value equal to a threshold is normal.
            Check(controller, 80, 80);
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 0" }, Relay());
            Check(controller, 5, 5);
            Assert.Equal(3, Relay().Length);
            // One normal reading of 50 stops the alert at once.
            Check(controller, 50);
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 0", "BOARD1234 1", "BOARD1234 0" }, Relay());
            // Warnings are logged per reading, not per start: three readings of 95, including the
            // one before the period was met, give three entries, and the two readings of 5 give
            // two.
            Assert.Equal(3, Warnings().Count(w => w == "CPU Utilization : 95 % over the threshold : 80 %."));
            Assert.Equal(2, Warnings().Count(w => w.StartsWith("CPU Utilization : 5 % below the threshold : 10 %.")));
        }

        [Fact]
        public void DisconnectionPowerLostAndDiskHealthRaiseTheirAlerts()
        {
            UseAlertOutputType(1);
            var network = new ValueCheckerController();
            network.AddTriggerAlert(new DisconnectionChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.NetworkConnection, "eth0") });
            // The two 0 readings give one start line and two warnings; the final 1 gives the stop.
            Check(network, 1, 0, 0, 1);
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 0" }, Relay());
            Assert.Equal(2, Warnings().Count(w => w == "eth0 network status : disconnection. "));

            var power = new ValueCheckerController();
            power.AddTriggerAlert(new PowerLostChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.MainboardPower, "") });
            // The relay log still holds the network checker's two lines; these power readings add
            // one start and one stop.
            Check(power, 3, 0, 1, 2, 3);
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 0", "BOARD1234 1", "BOARD1234 0" }, Relay());
            Assert.Contains("Mainboard power 2 lost. ", Warnings());
            Assert.Contains("Mainboard power 1 lost. ", Warnings());

            var disk = new ValueCheckerController();
            disk.AddTriggerAlert(new DiskHealthChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.DiskHealth, "DISK0SERIAL01") });
            // The 2 reading starts the disk alert and the next 0 clears it, taking the shared log
            // from four lines to six.
            Check(disk, 0, 2, 0);
            Assert.Equal(6, Relay().Length);
            Assert.Contains("Getting the disk health status error messages from disk : DISK0SERIAL01.", Warnings());
        }

        [Fact]
        public void TheSharedRelayStopsOnlyWhenTheLastAlertClears()
        {
            UseAlertOutputType(1);
            var controller = new ValueCheckerController();
            // Monitor indexes follow the order checkers are added: 0 for the network, 1 for the
            // disk, as the calls below rely on.
            controller.AddTriggerAlert(new DisconnectionChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.NetworkConnection, "eth0") });
            controller.AddTriggerAlert(new DiskHealthChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.DiskHealth, "DISK0SERIAL01") });
            controller.UpdateMonitorValue(0, 0);
            controller.UpdateMonitorValue(1, 2);
            controller.CheckValue();
            // The network comes back while the disk is still in error.
            controller.UpdateMonitorValue(0, 1);
            controller.CheckValue();
            // Each checker writes its own start line, and the network clearing while the disk is
            // still in error writes no stop.
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 1" }, Relay());
            controller.UpdateMonitorValue(1, 0);
            controller.CheckValue();
            Assert.Equal(new[] { "BOARD1234 1", "BOARD1234 1", "BOARD1234 0" }, Relay());
        }

        [Fact]
        public void StartAndStopRunTheCustomProgramOrSwitchTheRemoteRelay()
        {
            string iniPath = Path.Combine(Programs.BaseDirectory, "CustomSetting.ini");
            string shippedIni = File.ReadAllText(iniPath);
            string folder = Programs.ScratchFolder();
            string script = Path.Combine(folder, "alert.sh");
            // The script appends its first argument to the alerts file, recording each run and its
            // order.
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> " + Path.Combine(folder, "alerts") + "\n");
            Programs.Shell(folder, "chmod +x alert.sh");
            var checker = new DiskHealthChecker { _triggerAlert = Setting(Alert.HardwareMonitorItem.DiskHealth, "DISK0SERIAL01") };
            Process module = null;
            try
            {
                UseAlertOutputType(0);
                // Type 0 runs the program named in the Alert Start section for Start and the one
                // in Alert Stop for Stop, each with its Arguments.
                File.WriteAllText(iniPath, "[Alert Start]\nFileName=" + script + "\nArguments=started\n[Alert Stop]\nFileName=" + script + "\nArguments=stopped\n");
                checker.PerformAlertOutput((int)AlertMode.Start);
                // The test does not rely on the program having finished when PerformAlertOutput
                // returns; waiting for the first line before Stop keeps "started" ahead of
                // "stopped".
                Programs.WaitFor(() => File.Exists(Path.Combine(folder, "alerts")));
                checker.PerformAlertOutput((int)AlertMode.Stop);
                Programs.WaitFor(() => File.ReadAllLines(Path.Combine(folder, "alerts")).Length == 2);
                Assert.Equal(new[] { "started", "stopped" }, File.ReadAllLines(Path.Combine(folder, "alerts")));

                // The sample device profile points the remote relay at this machine's module.
                UseAlertOutputType(2);
                // Type 2 switches the relay of the remote module; its output is redirected so each
                // coil change it prints can be read below.
                module = Process.Start(new ProcessStartInfo("mono", Path.Combine(Environment.GetEnvironmentVariable("MONO_PATH"), "RemoteIoModule.exe"))
                    { UseShellExecute = false, RedirectStandardOutput = true });
                System.Threading.Thread.Sleep(1500);
                checker.PerformAlertOutput((int)AlertMode.Start);
                checker.PerformAlertOutput((int)AlertMode.Stop);
                Assert.Equal("coil 0 on", module.StandardOutput.ReadLine());
                Assert.Equal("coil 0 off", module.StandardOutput.ReadLine());
            }
            finally
            {
                // Restores the ini and kills the module even when an assertion fails; the JSON
                // config is left to Dispose.
                File.WriteAllText(iniPath, shippedIni);
                module?.Kill();
            }
        }
    }
}
