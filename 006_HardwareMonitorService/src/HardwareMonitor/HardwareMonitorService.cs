/*
 * A Windows service that samples CPU, memory, partition and disk, network, mainboard, serial and
 * RAID status and publishes each reading as a fixed-size struct into named "Global\\"
 * shared-memory mappings. It also checks selected readings against alert settings. The constructor
 * creates every mapping, publishes the first network and disk data, and then builds the alert
 * list. OnStart starts a periodic task that calls TimerElapsed. Each tick refreshes every category
 * and then runs AlertOutputAction, which feeds the saved dataPoorOf* snapshots into valueChecker
 * by position. OnStop stops the polling and waits for it before the mappings are closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.NetworkInformation;

using HardwareMonitorService;


namespace HardwareMonitor
{
    public class HardwareMonitorService : ServiceBase
    {
        /// <summary>
        /// Maps each alert item to an action that registers a new checker for that alert with
        /// valueChecker. GetTriggerAlertList rebuilds this map on each reload.
        /// </summary>
        private Dictionary<Alert.HardwareMonitorItem, Action<Alert.AlertSetting>> _HardwareMonitorItemHandleLookup;
      
        /// <summary>
        /// Maps each alert item to an action that pushes the current reading into valueChecker. The
        /// int argument is the alert's position in triggerAlertList. Alerts are appended there in
        /// the order their checkers were registered, so position i points at the i-th checker as
        /// long as every enabled alert's item has an entry in the lookup map.
        /// </summary>
        private Dictionary<Alert.HardwareMonitorItem, Action<int, Alert.AlertSetting>> _HardwareMonitorItemHandleUpdate;

        public static int sensor_type_temperature = 0;
        public static int sensor_type_voltage = 1;
        public static int sensor_type_fan = 2;

        #region Private Members

        IntPtr hFile = IntPtr.Zero;

        /// <summary>
        /// Handle of the CPU mapping. Its snapshot below is the last value written there and is
        /// also what the CPU alert handlers read.
        /// </summary>
        IntPtr handleOfCpuStatus = IntPtr.Zero;
        private MonitorItem.MXcpuStatus dataPoorOfCpuStatus;

        /// <summary>
        /// Handle and last published snapshot of the memory mapping. The memory-usage alert reads
        /// the snapshot.
        /// </summary>
        IntPtr handleOfMemoryStatus = IntPtr.Zero;
        private MonitorItem.MXMemoryStatus dataPoorOfMemoryStatus;

        /// <summary>
        /// Sized in InitializeSharedMemory to 26 partition slots and 16 disk slots. Each element is
        /// one mapping.
        /// </summary>
        IntPtr[] handleOfPartitionStatus;
        IntPtr[] handleOfDiskInfo;

        /// <summary>
        /// One mapping holds the port and disk counts. The disk snapshot holds the 26 partitions
        /// and 16 disks that the partition and disk-health alerts match by name.
        /// </summary>
        IntPtr handleOfDiskItemCount = IntPtr.Zero;
        private MonitorItem.MXDiskStatus dataPoorOfDiskStatus;
        private MonitorItem.MXDiskItemCount dataPoorOfDiskItemCount;

        /// <summary>
        /// The mainboard snapshot supplies both the temperature alert and the power alert.
        /// </summary>
        IntPtr handleOfMainboardStatus = IntPtr.Zero;
        private MonitorItem.MXMainboardStatus dataPoorOfMainboardStatus;

        /// <summary>
        /// The adapter count is a plain int written directly into its mapping.
        /// </summary>
        IntPtr handleOfNetworkCount = IntPtr.Zero;
        private int dataPoorOfNetworkCount;

        /// <summary>
        /// 50 per-adapter mappings, written by position in UpdateNetworkStatus. The snapshot's
        /// lanPortStatus list is rebuilt on every update.
        /// </summary>
        IntPtr[] handleOfNetworkStatus;
        private MonitorItem.MXNetworkStatus dataPoorOfNetworkStatus;

        IntPtr handleOfSerialStatus = IntPtr.Zero;
        private MonitorItem.MXSerialStatus dataPoorOfSerialStatus;

        /// <summary>
        /// Volume count, first set from a probe in the constructor and then refreshed on each tick.
        /// Its int size also sizes the Intel RAID count mappings.
        /// </summary>
        IntPtr handleOfRAIDItemCount = IntPtr.Zero;
        private int dataPoorOfRAIDItemCount;

        /// <summary>
        /// 26 RAID volume slots, each with its own mapping and saved status.
        /// </summary>
        IntPtr[] handleOfRaidStatus;
        private MonitorItem.MXraidStatus[] dataPoorOfRaidStatus;

        /// <summary>
        /// Intel RAID layout: one volume count, one disk count per volume (26), and one status per
        /// volume and disk (26 × 16).
        /// </summary>
        IntPtr handleOfIntelRaidCount = IntPtr.Zero;
        IntPtr[] handleOfIntelRaidDiskCount;
        IntPtr[,] handleOfIntelRaidDiskStatus;

        /// <summary>
        /// Each mapping keeps the security attributes it was created with, because
        /// CloseSharedMemory takes them again.
        /// </summary>
        Win32.SECURITY_ATTRIBUTES securityAttributesOfCpuStatus;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfMemoryStatus;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfMainboardStatus;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfSerialStatus;
        Win32.SECURITY_ATTRIBUTES[] securityAttributesOfPartitionStatus;
        Win32.SECURITY_ATTRIBUTES[] securityAttributesOfDiskInfo;
        Win32.SECURITY_ATTRIBUTES[] securityAttributesOfNetworkStatus;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfNetworkCount;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfDiskCount;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfRAIDCount;
        Win32.SECURITY_ATTRIBUTES[] securityAttributesOfRaidStatus;
        Win32.SECURITY_ATTRIBUTES securityAttributesOfIntelRaidCount;
        Win32.SECURITY_ATTRIBUTES[] securityAttributesOfIntelRaidDiskCount;
        Win32.SECURITY_ATTRIBUTES[,] securityAttributesOfIntelRaidDiskStatus;

        /// <summary>
        /// Per-disk-slot state kept across ticks. 0 means not yet seen, 1 means empty since start,
        /// 2 means a disk is present, and 3 means a disk was present and is now gone.
        /// </summary>
        int[] slotStatus = new int[16];

        WindowsEventLogger serviceLogger;

        string folderPath;

        DateTime currentDate;

        /// <summary>
        /// Configuration read for the detected model. It is passed into every CPU, memory and
        /// mainboard reading.
        /// </summary>
        DeviceProfile.DeviceProfileConfiguration deviceProfileSetting;
        DeviceProfile deviceProfile;


        /// <summary>
        /// Holds one checker per enabled alert in registration order. CheckValue evaluates them at
        /// the end of each tick.
        /// </summary>
        ValueCheckerController valueChecker = new ValueCheckerController();

        /// <summary>
        /// alertSettingList holds every setting read from the config. triggerAlertList holds only
        /// the enabled ones, in the same order.
        /// </summary>
        List<Alert.AlertSetting> alertSettingList;
        List<Alert.AlertSetting> triggerAlertList;

        MonitorItem monitorItem;

        SharedMemory sharedMemory = new SharedMemory();

        /// <summary>
        /// Holds the NetworkInterface list, which is refreshed on network-change events and when
        /// the adapter count changes. GetNetworkStatusFromDevice fills its lanPortStatus.
        /// </summary>
        MonitorItem.MXNetworkStatus networkStatus;
        StringBuilder deviceName;
        int serialPortCount;
        /// <summary>
        /// Names of the physical adapters, refilled on every network update. Its count drives the
        /// count mapping.
        /// </summary>
        List<string> networkNameArray;
        /// <summary>
        /// Number of fixed and removable drives when the alerts were last loaded. A different count
        /// on a tick triggers a reload.
        /// </summary>
        int monitorPartitionCount;
        /// <summary>
        /// Adapter count last seen by UpdateNetworkStatus, used to notice when adapters are added
        /// or removed.
        /// </summary>
        int monitorNetworkCount;

        Utils utility;

        /// <summary>
        /// OnStart creates the token source and the task. OnStop cancels the token and then waits
        /// on the task.
        /// </summary>
        CancellationTokenSource periodicTaskCancellation;
        Task periodicTask;

        private System.ComponentModel.IContainer components;

        #endregion
        /////////////////////////////////////////////////////////////////////////
        #region Constructor & Destructor
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The start that the service control manager calls.
        /// </summary>
        public static void Main()
        {
            // Run blocks until the service control manager stops the service.
            ServiceBase.Run(new HardwareMonitorService());
        }

        /// <summary>
        /// Create instance.
        /// </summary>
        public HardwareMonitorService()
        {
            // Sets ServiceName before any other setup.
            InitializeComponent();

            serviceLogger = new WindowsEventLogger("Selmeria Proactive Monitoring Service", "System", 8919);

            currentDate = DateTime.Now;

            // find out the service paths...
            folderPath = System.AppDomain.CurrentDomain.BaseDirectory;
            Console.WriteLine("folderPath = {0}", folderPath);
            // A service does not start in its install folder. Setting the working directory to the
            // base directory makes relative file paths resolve beside the executable.
            System.IO.Directory.SetCurrentDirectory(System.AppDomain.CurrentDomain.BaseDirectory);

            monitorItem = new MonitorItem();

            string modelName = string.Empty;
            MonitorItem.GetDeviceName(ref modelName);
            deviceName = new StringBuilder(modelName);

            networkNameArray = new List<string>();
            // Fills the adapter name list. Its count becomes the baseline for noticing adapter
            // changes.
            MonitorItem.GetPhysicalNetworkAdapters(ref networkNameArray);
            monitorNetworkCount = networkNameArray.Count();

            // networkCards starts with every interface on the machine, and lanPortStatus starts
            // empty until the first network update.
            networkStatus = new MonitorItem.MXNetworkStatus()
            {
                lanPortStatus = new List<MonitorItem.MXNetworkItemStatus>(),
                networkCards = NetworkInterface.GetAllNetworkInterfaces()
            };

            serialPortCount = SerialPort.GetPortNames().Count();

            // The model info picks the device profile, and the profile then shapes the CPU, memory
            // and mainboard readings.
            deviceProfile = new DeviceProfile();
            MonitorItem.ModelInfo modelInfo = new MonitorItem.ModelInfo();
            MonitorItem.GetModelInfo(ref modelInfo);
            deviceProfileSetting = new DeviceProfile.DeviceProfileConfiguration();
            DeviceProfile.ReadDeviceProfile(modelInfo, ref deviceProfileSetting);

            List<MonitorItem.MXraidStatus> raidArray = new List<MonitorItem.MXraidStatus>();
            // Probes the RAID volumes once so the count is known before the mappings are created.
            MonitorItem.GetRaidStatusFromDevice(ref raidArray);
            dataPoorOfRAIDItemCount = raidArray.Count();

            utility = new Utils();
           
            // Every mapping must exist before the writes below, because each Update call writes
            // through these handles.
            InitializeSharedMemory();

            /* Initial Network Count */
            dataPoorOfNetworkCount = networkNameArray.Count();
            // Publishes the adapter count at once, ahead of the first tick.
            sharedMemory.UpdateSharedMemory(handleOfNetworkCount, dataPoorOfNetworkCount);

            UpdateNetworkStatus();

            /* Update DiskItemCount info */
            MonitorItem.GetTotalDiskInfo();
            MonitorItem.MXDiskItemCount tempDiskCount = new MonitorItem.MXDiskItemCount()
            {
                physicalPortCount = MonitorItem.GetTotalPortCount(),
                physicalDiskCount = MonitorItem.GetTotalDiskCount()
            };
            // Copies field by field into the long-lived snapshot and then publishes it. The first
            // tick's UpdateDiskStatus rewrites the same mapping.
            dataPoorOfDiskItemCount.physicalPortCount = tempDiskCount.physicalPortCount;
            dataPoorOfDiskItemCount.physicalDiskCount = tempDiskCount.physicalDiskCount;
            sharedMemory.UpdateSharedMemory(handleOfDiskItemCount, dataPoorOfDiskItemCount);
            // The disk health alerts are named by the serial numbers published here.
            UpdateDiskStatus();

            // The alert lists are built last, after the disk data that disk-health alerts match on
            // has been published.
            alertSettingList = new List<Alert.AlertSetting>();
            triggerAlertList = new List<Alert.AlertSetting>();
            GetAlertSettingList(ref alertSettingList);          
        }

        /// <summary>
        /// Clears the given list and reads the alert config. It then appends settings by category
        /// in a fixed order: CPU usage, CPU temperature, memory, partitions, network, mainboard
        /// temperature, mainboard power, and disk health. That order becomes the order of
        /// triggerAlertList and of the registered checkers, which the index in AlertOutputAction
        /// depends on. It ends by rebuilding the trigger list.
        /// </summary>
        public void GetAlertSettingList(ref List<Alert.AlertSetting> alertSettingList)
        {
            alertSettingList.Clear();
            ConfigFile.AlertSettings alertSettings = new ConfigFile.AlertSettings();
            // 26 partition alert slots, the same number as the partition mappings.
            alertSettings.partitionAlertSettings.usageAlertSetting = new ConfigFile.GlobalAlertSetting[26];
            alertSettings.partitionAlertSettings.usageAlertThresholdSetting = new ConfigFile.AlertThresholdSetting[26];
            Alert.GetAlertSettingsFromConfigFile(ref alertSettings);

            Alert.PrepareCpuUsageAlertSetting(alertSettings.cpuAlertSettings, ref alertSettingList);
            Alert.PrepareCpuTemperatureAlertSetting(alertSettings.cpuAlertSettings, ref alertSettingList);

            Alert.PrepareMemoryUsageAlertSetting(alertSettings.memoryAlertSettings, ref alertSettingList);

            Alert.PreparePartitionUsageAlertSetting(alertSettings.partitionAlertSettings, ref alertSettingList);

            Alert.PrepareNetworkAlertSetting(alertSettings.networkAlertSettings, ref alertSettingList);

            Alert.PrepareMainboardTemperatureAlertSetting(alertSettings.mainboardAlertSettings, ref alertSettingList);
            Alert.PrepareMainboardPowerAlertSetting(alertSettings.mainboardAlertSettings, ref alertSettingList);

            Alert.PrepareDiskHealthAlertSetting(alertSettings.diskHealthAlertSettings, ref alertSettingList);

            GetTriggerAlertList();
        }

        /// <summary>
        /// Rebuilds triggerAlertList from the enabled settings and registers a checker for each one
        /// that has a lookup entry. It does not clear valueChecker. The reload path in
        /// AlertOutputAction clears it first, and in the constructor valueChecker is still new, so
        /// checkers are never registered twice.
        /// </summary>
        private void GetTriggerAlertList()
        {
            triggerAlertList.Clear();
            InitialHardwareMonitorHandler();

            foreach (Alert.AlertSetting monitorAlert in alertSettingList)
            {
                Alert.AlertSetting alert = monitorAlert;
                // Only the value 1 enables an alert; 0 or any other value leaves it out of both
                // lists.
                if (alert.alertItemSetting.enableAlert == 1)
                {
                   if (_HardwareMonitorItemHandleLookup.ContainsKey(alert.item))
                    {
                        _HardwareMonitorItemHandleLookup[alert.item].Invoke(alert);
                    }

                   // Appended even when no checker was registered, which keeps triggerAlertList in
                   // the same order as alertSettingList's enabled entries.
                   triggerAlertList.Add(alert);
               
                }
            }
        }

        /// <summary>
        /// Map each monitored item to the checker that watches its alert.
        /// </summary>
        private void InitialHardwareMonitorHandler()
        {
            // Five items get a NormalValueChecker. Mainboard power gets a PowerLostChecker,
            // network connection a DisconnectionChecker, and disk health a DiskHealthChecker. Each
            // checker is built around its own alert setting.
            _HardwareMonitorItemHandleLookup = new Dictionary<Alert.HardwareMonitorItem, Action<Alert.AlertSetting>>()
            {
                { Alert.HardwareMonitorItem.CPUUsage, alert => valueChecker.AddTriggerAlert(new NormalValueChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.CPUTemperature, alert => valueChecker.AddTriggerAlert(new NormalValueChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.MemoryUsage, alert => valueChecker.AddTriggerAlert(new NormalValueChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.PartitionUsage, alert => valueChecker.AddTriggerAlert(new NormalValueChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.MainboardTemperature, alert => valueChecker.AddTriggerAlert(new NormalValueChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.MainboardPower, alert => valueChecker.AddTriggerAlert(new PowerLostChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.NetworkConnection, alert => valueChecker.AddTriggerAlert(new DisconnectionChecker() { _triggerAlert = alert }) },
                { Alert.HardwareMonitorItem.DiskHealth, alert => valueChecker.AddTriggerAlert(new DiskHealthChecker() { _triggerAlert = alert }) }
            };
        }

        /// <summary>
        /// Map each monitored item to the update of its current value.
        /// </summary>
        private void UpdateHardwareMonitorHandler()
        {
            // Rebuilt on every tick. The lambdas read the dataPoorOf* snapshots when invoked, so
            // they see the values just written by TimerElapsed. In the temperature entries the int
            // cast is applied before the division by 1000, so integer division truncates: a raw
            // 45500 becomes 45.
            _HardwareMonitorItemHandleUpdate = new Dictionary<Alert.HardwareMonitorItem, Action<int, Alert.AlertSetting>>()
            {
                { Alert.HardwareMonitorItem.CPUUsage, (index, alert) =>
                    valueChecker.UpdateMonitorValue(index, (int)dataPoorOfCpuStatus.averageUsageInPercentage) },
                { Alert.HardwareMonitorItem.CPUTemperature, (index, alert) =>
                    valueChecker.UpdateMonitorValue(index, (int)dataPoorOfCpuStatus.temperature / 1000) },
                { Alert.HardwareMonitorItem.MemoryUsage, (index, alert) =>
                    valueChecker.UpdateMonitorValue(index, (int)dataPoorOfMemoryStatus.totalUsageInPercentage) },
                { Alert.HardwareMonitorItem.PartitionUsage, (index, alert) =>
                    {
                        // Scans all 26 slots for the partition whose drive plus " partition usage"
                        // equals the alert's friendly name. For example, a drive "C:" matches "C:
                        // partition usage". If nothing matches, the checker keeps its previous
                        // value; if several match, the last one wins.
                        foreach (MonitorItem.MXPartitionStatus partition in dataPoorOfDiskStatus.partitionStatus)
                        {
                            if (alert.friendlyName.CompareTo(partition.drive + " partition usage") == 0)
                            {
                                valueChecker.UpdateMonitorValue(index, (int)partition.totalUsageInPercentage);
                            }
                        }
                    } },
                { Alert.HardwareMonitorItem.MainboardTemperature, (index, alert) =>
                    valueChecker.UpdateMonitorValue(index, (int)dataPoorOfMainboardStatus.temperature / 1000) },
                { Alert.HardwareMonitorItem.MainboardPower, (index, alert) =>
                    valueChecker.UpdateMonitorValue(index, dataPoorOfMainboardStatus.powerIndicator) },
                { Alert.HardwareMonitorItem.NetworkConnection, (index, alert) =>
                    {
                        // Matches the alert to the adapter whose netConnectionID equals its
                        // friendly name. Only adapters listed in this tick are considered.
                        foreach (MonitorItem.MXNetworkItemStatus network in dataPoorOfNetworkStatus.lanPortStatus)
                        {
                            if (alert.friendlyName.CompareTo(network.netConnectionID) == 0)
                            {
                                valueChecker.UpdateMonitorValue(index, (int)network.connectionStatus);
                            }
                        }
                    } },
                { Alert.HardwareMonitorItem.DiskHealth, (index, alert) =>
                    {
                        // Disk-health alerts carry a disk serial number as their friendly name,
                        // and a null name is skipped. The three raw values are summed and then
                        // cast: 2, 0 and 1 give 3.
                        foreach (MonitorItem.MXDiskInfo disk in dataPoorOfDiskStatus.diskInfo)
                        {
                            if (alert.friendlyName != null && alert.friendlyName.CompareTo(disk.serialNumber) == 0)
                            {
                                valueChecker.UpdateMonitorValue(index, (int)(disk.rawValue05 + disk.rawValueC5 + disk.rawValueC6));
                            }
                        }
                    } }
            };
        }

        /// <summary>
        /// Runs the "sc failure" command so the service restarts with no delay and the failure
        /// count resets at once. Quotes are stripped from the name so it cannot break out of the
        /// quoted argument, and null becomes an empty name. A non-zero exit code throws
        /// InvalidOperationException. If the process cannot start, the error is logged and the exit
        /// code stays 0, so nothing is thrown.
        /// </summary>
        private void SetRecoveryOptions(string serviceName)
        {
            int exitCode = 0;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                startInfo.Arguments = string.Format("failure \"{0}\" reset= 0 actions= restart/0", (serviceName ?? string.Empty).Replace("\"", string.Empty));

                try
                {
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                catch
                {
                    serviceLogger.WriteToWindowsEvent("Set Service " + serviceName + " Recovery Options Error", EventLogEntryType.Error);
                }
            }
            if (exitCode != 0)
                throw new InvalidOperationException();
        }


        /// <summary>
        /// Runs "sc config" to set the start type to delayed automatic. It strips quotes, waits for
        /// the command to finish, and throws on a non-zero exit just as SetRecoveryOptions does.
        /// </summary>
        private void SetServiceToDelayedStart(string serviceName)
        {
            int exitCode = 0;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                startInfo.Arguments = string.Format("config \"{0}\" start=delayed-auto", (serviceName ?? string.Empty).Replace("\"", string.Empty));

                try
                {
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                catch
                {
                    serviceLogger.WriteToWindowsEvent("Set Service " + serviceName + " Delayed Start Error", EventLogEntryType.Error);
                }
            }

            if (exitCode != 0)
                throw new InvalidOperationException();
        }

        #endregion
        /////////////////////////////////////////////////////////////////////////
        #region Public Functions
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// 當服務啟動時處理。
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Reads UserSettings.ScanInterval from the JSON config as a number of seconds.
            int _scanInterval = (new ConfigFile().ReadJSONConfigFile())["UserSettings"]["ScanInterval"];

            // Zero or a negative value falls back to 5 seconds, which becomes 5000 ms below.
            _scanInterval = _scanInterval > 0 ? _scanInterval : 5;

            // The CPU and memory counters are set up here, before the periodic task makes its
            // first reading.
            MonitorItem.InitializeCPUCounter();
      
            // Baseline drive count, which AlertOutputAction compares against on every tick.
            monitorPartitionCount = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable).Count();

            MonitorItem.InitializeMemoryPerformanceCounter();

            // Both events run the same handler, which refreshes only the interface list.
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChangedCallback);
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChangedCallback);

            periodicTaskCancellation = new CancellationTokenSource();
            // TimerElapsed is the body handed to PeriodicTaskFactory, together with the interval
            // in milliseconds and the token that OnStop cancels.
            periodicTask = PeriodicTaskFactory.Start(() =>
            {
                TimerElapsed();
            
            }, intervalInMilliseconds: _scanInterval * 1000, cancelToken: periodicTaskCancellation.Token);
        }

        /// <summary>
        /// network change event handler.
        /// </summary>
        /// <param name="sender"></param>
        private void NetworkChangedCallback(object sender, EventArgs e)
        {
            // Replaces the interface list that GetNetworkStatusFromDevice reads on the next
            // update.
            networkStatus.networkCards = NetworkInterface.GetAllNetworkInterfaces();
        }
        /// <summary>
        /// 當服務停止時處理
        /// </summary>
        protected override void OnStop()
        {   
            // Removing a new delegate works because delegates compare equal when their target and
            // method match.
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(NetworkChangedCallback);
            NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(NetworkChangedCallback);

            // The polling ends, and the tick under way finishes, before the mappings it writes are
            // closed.
            periodicTaskCancellation.Cancel();
            // Waiting on a cancelled task can throw AggregateException. It is swallowed so
            // shutdown still reaches UninitializeSharedMemory.
            try
            {
                periodicTask.Wait();
            }
            catch (AggregateException)
            {
            }
            UninitializeSharedMemory();
        }

        /// <summary>
        /// 當時間到時處理
        /// </summary>
        public void TimerElapsed()
        {
            // Each category runs in its own try block, so one failure is logged and the rest of
            // the tick still runs. Disk runs before RAID because UpdateRaidStatus reads the disk
            // snapshot. If a category fails, its snapshot keeps the previous tick's values.
            try
            {
                UpdateCpuStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Cpu Status Exception", EventLogEntryType.Error);
            }

            try
            {
                UpdateMemoryStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Memory Status Exception", EventLogEntryType.Error);
            }

            try
            {
                UpdateDiskStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Disk Status Exception", EventLogEntryType.Error);
            }

            try
            {
                UpdateNetworkStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Network Status Exception", EventLogEntryType.Error);
            }

            try
            {
                UpdateMainboardStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Mainboard Status Exception", EventLogEntryType.Error);
            }


            try
            {
                UpdateSerialStatus();
            }
            catch
            {
                serviceLogger.WriteToWindowsEvent("Update Serial Status Exception", EventLogEntryType.Error);
            }

            try
            {
                UpdateRaidStatus();
            }
            catch (Exception ex)
            {
                serviceLogger.WriteToWindowsEvent("Update Raid Status Exception", EventLogEntryType.Error);
            }
            
            // Runs after every update so the alert handlers see this tick's snapshots.
            AlertOutputAction();
        }
        /// <summary>
        /// Reload alert settings when the partition count changes,
        /// then update monitored values and check them
        /// </summary>
        void AlertOutputAction()
        {
            // A change in the number of fixed or removable drives changes the partition alerts.
            // The checkers are cleared and the lists rebuilt so that positions stay aligned, and
            // then the new count becomes the baseline.
            if (monitorPartitionCount != 
                DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable).Count())
            {

                valueChecker.ClearTriggerAlert();
                GetAlertSettingList(ref alertSettingList);
                monitorPartitionCount =
                DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable).Count();
            }

            // The index advances for every trigger alert, even one with no update entry, so it
            // always equals the alert's position in triggerAlertList.
            int index = 0;
            UpdateHardwareMonitorHandler();
            foreach (Alert.AlertSetting monitorAlert in triggerAlertList)
            {
                
                if (_HardwareMonitorItemHandleUpdate.ContainsKey(monitorAlert.item))
                {
                    _HardwareMonitorItemHandleUpdate[monitorAlert.item].Invoke(index, monitorAlert);
                }
                index++;
              
            }
            
            // Evaluates every registered checker against the values just pushed.
            valueChecker.CheckValue();
        }
        #endregion

        /////////////////////////////////////////////////////////////////////////
        #region Public Methods
        /////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Initialize Shared Memory
        /// </summary>
        public void InitializeSharedMemory()
        {
            /* CPU status */
            securityAttributesOfCpuStatus = new Win32.SECURITY_ATTRIBUTES();
            // Each mapping is sized by Marshal.SizeOf of its struct. The "Global\\" prefix puts
            // the name in the machine-wide namespace rather than in one session.
            dataPoorOfCpuStatus = new MonitorItem.MXcpuStatus();
            sharedMemory.CreateSharedMemory(ref handleOfCpuStatus,
                       "Global\\HardwareMonitorCpuStatus",
                       Marshal.SizeOf(dataPoorOfCpuStatus),
                       ref securityAttributesOfCpuStatus);

            /* Memory status */
            securityAttributesOfMemoryStatus = new Win32.SECURITY_ATTRIBUTES();
            dataPoorOfMemoryStatus = new MonitorItem.MXMemoryStatus();
            sharedMemory.CreateSharedMemory(ref handleOfMemoryStatus,
                    "Global\\HardwareMonitorMemoryStatus",
                    Marshal.SizeOf(dataPoorOfMemoryStatus),
                    ref securityAttributesOfMemoryStatus);

            /* Partition status */
            handleOfPartitionStatus = new IntPtr[26];
            handleOfDiskInfo = new IntPtr[16];

            /* Disk info */
            securityAttributesOfPartitionStatus = new Win32.SECURITY_ATTRIBUTES[26];
            securityAttributesOfDiskInfo = new Win32.SECURITY_ATTRIBUTES[16];

            // The snapshot arrays are created here with 26 partitions and 16 disks. The alert
            // handlers and UpdateRaidStatus iterate them.
            dataPoorOfDiskStatus = new MonitorItem.MXDiskStatus()
            {
                partitionStatus = new MonitorItem.MXPartitionStatus[26],
                diskInfo = new MonitorItem.MXDiskInfo[16]
            };

            // Mappings are named HardwareMonitorPartitionStatus0 to 25. They are sized from
            // element 0 because every element has the same type.
            for (int i = 0; i < 26; i++)
            {
                sharedMemory.CreateSharedMemory(
                    ref handleOfPartitionStatus[i],
                    "Global\\HardwareMonitorPartitionStatus" + i,
                    Marshal.SizeOf(dataPoorOfDiskStatus.partitionStatus[0]),
                    ref securityAttributesOfPartitionStatus[i]);
            }

            // Mappings are named HardwareMonitorDiskInfo0 to 15.
            for (int i = 0; i < 16; i++)
            {
                sharedMemory.CreateSharedMemory(
                    ref handleOfDiskInfo[i],
                    "Global\\HardwareMonitorDiskInfo" + i,
                    Marshal.SizeOf(dataPoorOfDiskStatus.diskInfo[0]),
                    ref securityAttributesOfDiskInfo[i]);
            }

            /* Disk Count*/
            securityAttributesOfDiskCount = new Win32.SECURITY_ATTRIBUTES();
            dataPoorOfDiskItemCount = new MonitorItem.MXDiskItemCount();
            sharedMemory.CreateSharedMemory(ref handleOfDiskItemCount,
                "Global\\HardwareMonitorDiskItemCount",
                Marshal.SizeOf(dataPoorOfDiskItemCount),
                ref securityAttributesOfDiskCount);

            /* Mainboard Status */
            securityAttributesOfMainboardStatus = new Win32.SECURITY_ATTRIBUTES();
            dataPoorOfMainboardStatus = new MonitorItem.MXMainboardStatus();
            sharedMemory.CreateSharedMemory(ref handleOfMainboardStatus,
                        "Global\\HardwareMonitorMainboardStatus",
                        Marshal.SizeOf(dataPoorOfMainboardStatus),
                        ref securityAttributesOfMainboardStatus);

            
            /* Network count */
            securityAttributesOfNetworkCount = new Win32.SECURITY_ATTRIBUTES();
            // Sized as an int, 4 bytes, because the adapter count is written as a bare int.
            sharedMemory.CreateSharedMemory(ref handleOfNetworkCount,
                "Global\\HardwareMonitorNetworkCount",
                Marshal.SizeOf(dataPoorOfNetworkCount),
                ref securityAttributesOfNetworkCount);

            /* Network Status */
            handleOfNetworkStatus = new IntPtr[50];
            securityAttributesOfNetworkStatus = new Win32.SECURITY_ATTRIBUTES[50];
            dataPoorOfNetworkStatus = new MonitorItem.MXNetworkStatus()
            {
                lanPortStatus = new List<MonitorItem.MXNetworkItemStatus>()
            };
            MonitorItem.MXNetworkItemStatus aNetworkItemSettings = new MonitorItem.MXNetworkItemStatus();
            // 50 adapter slots, all sized from one default MXNetworkItemStatus.
            for (int i = 0; i < 50; i++)
            {
                sharedMemory.CreateSharedMemory(
                    ref handleOfNetworkStatus[i],
                    "Global\\HardwareMonitorNetworkStatus" + i,
                    Marshal.SizeOf(aNetworkItemSettings),
                    ref securityAttributesOfNetworkStatus[i]
                    );
            }

            /* Serial port Status */
            securityAttributesOfSerialStatus = new Win32.SECURITY_ATTRIBUTES();
            dataPoorOfSerialStatus = new MonitorItem.MXSerialStatus();
            sharedMemory.CreateSharedMemory(ref handleOfSerialStatus,
                "Global\\HardwareMonitorSerialStatus",
                Marshal.SizeOf(dataPoorOfSerialStatus),
                ref securityAttributesOfSerialStatus);

            /* RAID Status */
            securityAttributesOfRAIDCount = new Win32.SECURITY_ATTRIBUTES();
            sharedMemory.CreateSharedMemory(ref handleOfRAIDItemCount,
                "Global\\HardwareMonitorRAIDItemCount",
                Marshal.SizeOf(dataPoorOfDiskItemCount),
                ref securityAttributesOfRAIDCount);

            handleOfRaidStatus = new IntPtr[26];

            securityAttributesOfRaidStatus = new Win32.SECURITY_ATTRIBUTES[26];
            dataPoorOfRaidStatus = new MonitorItem.MXraidStatus[26];

            // Mappings are named HardwareMonitorRAIDStatus0 to 25.
            for (int i = 0; i < 26; i++)
            {
                sharedMemory.CreateSharedMemory(
                    ref handleOfRaidStatus[i],
                    "Global\\HardwareMonitorRAIDStatus" + i,
                    Marshal.SizeOf(dataPoorOfRaidStatus[0]),
                    ref securityAttributesOfRaidStatus[i]);
            }

            /* Intel RAID volumes and their disks */
            securityAttributesOfIntelRaidCount = new Win32.SECURITY_ATTRIBUTES();
            // The Intel RAID counts are written as ints, so they are sized from an int field.
            sharedMemory.CreateSharedMemory(ref handleOfIntelRaidCount,
                "Global\\HardwareMonitorIntelRaidCount",
                Marshal.SizeOf(dataPoorOfRAIDItemCount),
                ref securityAttributesOfIntelRaidCount);

            handleOfIntelRaidDiskCount = new IntPtr[26];
            handleOfIntelRaidDiskStatus = new IntPtr[26, 16];
            securityAttributesOfIntelRaidDiskCount = new Win32.SECURITY_ATTRIBUTES[26];
            securityAttributesOfIntelRaidDiskStatus = new Win32.SECURITY_ATTRIBUTES[26, 16];

            // Creates 26 disk-count mappings and 26 × 16 = 416 disk-status mappings. For example,
            // volume 2, disk 5 is "Global\\HardwareMonitorIntelRaidDiskStatus_Raid2_Disk5".
            for (int i = 0; i < 26; i++)
            {
                sharedMemory.CreateSharedMemory(
                    ref handleOfIntelRaidDiskCount[i],
                    string.Format("Global\\HardwareMonitorIntelRaidDiskCount_Raid{0}", i),
                    Marshal.SizeOf(dataPoorOfRAIDItemCount),
                    ref securityAttributesOfIntelRaidDiskCount[i]);

                for (int j = 0; j < 16; j++)
                {
                    sharedMemory.CreateSharedMemory(
                        ref handleOfIntelRaidDiskStatus[i, j],
                        string.Format("Global\\HardwareMonitorIntelRaidDiskStatus_Raid{0}_Disk{1}", i, j),
                        Marshal.SizeOf(typeof(MonitorItem.MXRaidDisk)),
                        ref securityAttributesOfIntelRaidDiskStatus[i, j]);
                }
            }
        }

        /// <summary>
        /// Destroy Shared Memory
        /// </summary>
        public void UninitializeSharedMemory()
        {
            // Closes every mapping created in InitializeSharedMemory, with the same array sizes:
            // 26 partitions, 16 disks, 50 adapters, 26 RAID volumes, and 26 × 16 Intel RAID disks.
            // OnStop calls this only after the polling task has ended.
            sharedMemory.CloseSharedMemory(handleOfCpuStatus, securityAttributesOfCpuStatus);
            sharedMemory.CloseSharedMemory(handleOfMemoryStatus, securityAttributesOfMemoryStatus);

            for (int i = 0; i < 26; i++)
            {
                sharedMemory.CloseSharedMemory(handleOfPartitionStatus[i], securityAttributesOfPartitionStatus[i]);
            }

            for (int i = 0; i < 16; i++)
            {
                sharedMemory.CloseSharedMemory(handleOfDiskInfo[i], securityAttributesOfDiskInfo[i]);
            }

            sharedMemory.CloseSharedMemory(handleOfDiskItemCount, securityAttributesOfDiskCount);

            sharedMemory.CloseSharedMemory(handleOfMainboardStatus, securityAttributesOfMainboardStatus);

            sharedMemory.CloseSharedMemory(handleOfNetworkCount, securityAttributesOfNetworkCount);

            for (int i = 0; i < 50; i++)
            {
                sharedMemory.CloseSharedMemory(handleOfNetworkStatus[i], securityAttributesOfNetworkStatus[i]);
            }

            sharedMemory.CloseSharedMemory(handleOfSerialStatus, securityAttributesOfSerialStatus);

            sharedMemory.CloseSharedMemory(handleOfRAIDItemCount, securityAttributesOfRAIDCount);

            for (int i = 0; i < 26; i++)
                sharedMemory.CloseSharedMemory(handleOfRaidStatus[i], securityAttributesOfRaidStatus[i]);

            sharedMemory.CloseSharedMemory(handleOfIntelRaidCount, securityAttributesOfIntelRaidCount);

            for (int i = 0; i < 26; i++)
            {
                sharedMemory.CloseSharedMemory(handleOfIntelRaidDiskCount[i], securityAttributesOfIntelRaidDiskCount[i]);

                for (int j = 0; j < 16; j++)
                {
                    sharedMemory.CloseSharedMemory(handleOfIntelRaidDiskStatus[i, j], securityAttributesOfIntelRaidDiskStatus[i, j]);
                }
            }
        }

        /// <summary>
        /// Update CPU status to shared memory
        /// </summary>
        public void UpdateCpuStatus()
        {
            // Reads into a fresh struct, copies the fields into the long-lived snapshot, and
            // writes the whole snapshot. The snapshot is what the CPU alerts read.
            MonitorItem.MXcpuStatus cpuStatus = new MonitorItem.MXcpuStatus();

            // get CPU loading info
            MonitorItem.GetCpuStatusFromDevice(deviceProfileSetting, ref cpuStatus);

            dataPoorOfCpuStatus.logicCount = cpuStatus.logicCount;
            dataPoorOfCpuStatus.averageUsageInPercentage = cpuStatus.averageUsageInPercentage;
            dataPoorOfCpuStatus.eachCoreUsageInPercentage = cpuStatus.eachCoreUsageInPercentage;
            dataPoorOfCpuStatus.eachCoreUsageInPercentage2 = cpuStatus.eachCoreUsageInPercentage2;

            dataPoorOfCpuStatus.temperature = cpuStatus.temperature;
            dataPoorOfCpuStatus.coreVoltage = cpuStatus.coreVoltage;

            // update info to shared memory
            sharedMemory.UpdateSharedMemory(
                handleOfCpuStatus,
                dataPoorOfCpuStatus);
        }

        /// <summary>
        /// Update Memory status to shared memory
        /// </summary>
        public void UpdateMemoryStatus()
        {
            // Follows the same read, copy and publish pattern for memory. totalUsageInPercentage
            // is the value the memory alert uses.
            MonitorItem.MXMemoryStatus memoryStatus = new MonitorItem.MXMemoryStatus();

            // get memory usage info
            MonitorItem.GetMemoryStatusFromDevice(deviceProfileSetting, ref memoryStatus);

            dataPoorOfMemoryStatus.totalUsageInPercentage = memoryStatus.totalUsageInPercentage;
            dataPoorOfMemoryStatus.totalSizeInMegaBytes = memoryStatus.totalSizeInMegaBytes;
            dataPoorOfMemoryStatus.availableSizeInMegaBytes = memoryStatus.availableSizeInMegaBytes;
            dataPoorOfMemoryStatus.memoryVoltage = memoryStatus.memoryVoltage;

            // update info to shared memory
            sharedMemory.UpdateSharedMemory(
                handleOfMemoryStatus,
                dataPoorOfMemoryStatus);
        }

        /// <summary>
        /// Update Disk status to shared memory
        /// </summary>
        public void UpdateDiskStatus()
        {
            // Fresh arrays of 26 partitions and 16 disks, filled by the two calls below.
            MonitorItem.MXDiskStatus diskStatus = new MonitorItem.MXDiskStatus()
            {
                partitionStatus = new MonitorItem.MXPartitionStatus[26],
                diskInfo = new MonitorItem.MXDiskInfo[16]
            };

            MonitorItem.MXDiskItemCount diskItemCount = new MonitorItem.MXDiskItemCount();

            // get partition usage info
            MonitorItem.GetPartitionStatusFromDevice(ref diskStatus);
                        
            MonitorItem.GetDiskInfoFromAPI(ref diskItemCount, ref diskStatus);


            // Walks all 16 slots. Example: a disk present gives 2; after it is removed, the
            // previous 2 becomes 3; while it stays missing, 3 stays 3; when it is reinserted, it
            // becomes 2 again. A slot empty since start goes from 0 to 1 and stays 1.
            for (int i = 0; i < 16; i++)
            {
                if (slotStatus[i] == 0)
                {
                    slotStatus[i] = 1;
                }

                // The published state starts at 1 and is raised to 2 or 3 below, so it always
                // matches slotStatus[i].
                diskStatus.diskInfo[i].slotStatus = 1u;

                if (diskStatus.diskInfo[i].isDiskExist == true)
                {
                    slotStatus[i] = 2;
                    diskStatus.diskInfo[i].slotStatus = 2u;
                }
                else
                {
                    if (slotStatus[i] != 1)
                    {
                        slotStatus[i] = 3;
                        diskStatus.diskInfo[i].slotStatus = 3u;
                    }
                }
            }

            DriveInfo[] driveInfoArray = DriveInfo.GetDrives();
            dataPoorOfDiskItemCount.physicalPortCount = diskItemCount.physicalPortCount;
            dataPoorOfDiskItemCount.physicalDiskCount = diskItemCount.physicalDiskCount;
            sharedMemory.UpdateSharedMemory(
                        handleOfDiskItemCount,
                        dataPoorOfDiskItemCount);

            int current = 0;
            // Copies the first N partition entries, where N is the number of fixed or removable
            // drives. Slots at N and above keep their older snapshot values and are not rewritten.
            foreach (var drive in driveInfoArray.Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
            {                
                dataPoorOfDiskStatus.partitionStatus[current].drive = diskStatus.partitionStatus[current].drive;
                dataPoorOfDiskStatus.partitionStatus[current].totalSizeInMegaBytes = diskStatus.partitionStatus[current].totalSizeInMegaBytes;
                dataPoorOfDiskStatus.partitionStatus[current].availableSizeInMegaBytes = diskStatus.partitionStatus[current].availableSizeInMegaBytes;
                dataPoorOfDiskStatus.partitionStatus[current].totalUsageInPercentage = diskStatus.partitionStatus[current].totalUsageInPercentage;

                // update info to shared memory
                sharedMemory.UpdateSharedMemory(
                    handleOfPartitionStatus[current],
                    dataPoorOfDiskStatus.partitionStatus[current]);

                current++;
            }

            // Only ports below physicalPortCount are copied and published. Higher slots keep
            // earlier data even though their slot state was computed above.
            for (uint i = 0; i < diskItemCount.physicalPortCount; i++)
            {
                dataPoorOfDiskStatus.diskInfo[i].drivePort = diskStatus.diskInfo[i].drivePort;
                dataPoorOfDiskStatus.diskInfo[i].isDiskExist = diskStatus.diskInfo[i].isDiskExist;
                dataPoorOfDiskStatus.diskInfo[i].modelName = diskStatus.diskInfo[i].modelName;
                dataPoorOfDiskStatus.diskInfo[i].serialNumber = diskStatus.diskInfo[i].serialNumber;
                dataPoorOfDiskStatus.diskInfo[i].totalDiskSize = diskStatus.diskInfo[i].totalDiskSize;
                dataPoorOfDiskStatus.diskInfo[i].rawValue05 = diskStatus.diskInfo[i].rawValue05;
                dataPoorOfDiskStatus.diskInfo[i].rawValueC5 = diskStatus.diskInfo[i].rawValueC5;
                dataPoorOfDiskStatus.diskInfo[i].rawValueC6 = diskStatus.diskInfo[i].rawValueC6;
                dataPoorOfDiskStatus.diskInfo[i].AvgEraseCount = diskStatus.diskInfo[i].AvgEraseCount;
                dataPoorOfDiskStatus.diskInfo[i].life = diskStatus.diskInfo[i].life;
                dataPoorOfDiskStatus.diskInfo[i].slotStatus = diskStatus.diskInfo[i].slotStatus;

                sharedMemory.UpdateSharedMemory(
                        handleOfDiskInfo[i],
                        dataPoorOfDiskStatus.diskInfo[i]);

                }
        }

        /// <summary>
        /// Update Mainboard status to shared memory
        /// </summary>
        public void UpdateMainboardStatus()
        {
            // Temperature and powerIndicator copied here feed the mainboard temperature and power
            // alerts.
            MonitorItem.MXMainboardStatus boardStatus = new MonitorItem.MXMainboardStatus();

            MonitorItem.GetMainboardStatusFromDevice(deviceProfileSetting, ref boardStatus);
            
            dataPoorOfMainboardStatus.temperature = boardStatus.temperature;
            dataPoorOfMainboardStatus.voltage5V = boardStatus.voltage5V;
            dataPoorOfMainboardStatus.powerIndicator = boardStatus.powerIndicator;

            // update info to shared memory
            sharedMemory.UpdateSharedMemory(
                    handleOfMainboardStatus,
                    dataPoorOfMainboardStatus);
        }

        /// <summary>
        /// Update Network Status to shared memory
        /// </summary>
        public void UpdateNetworkStatus()
        {
            // The list is cleared first because it is rebuilt in full from this tick's adapters.
            dataPoorOfNetworkStatus.lanPortStatus.Clear();
            int current = 0;

            MonitorItem.GetPhysicalNetworkAdapters(ref networkNameArray);
            dataPoorOfNetworkCount = networkNameArray.Count();
            // Publishes the adapter count on every tick. Mappings at positions at or above this
            // count keep whatever was last written to them.
            sharedMemory.UpdateSharedMemory(handleOfNetworkCount, dataPoorOfNetworkCount);
 
            // When adapters appear or disappear, the interface list is refreshed before statuses
            // are read, and the new count becomes the baseline.
            if (monitorNetworkCount != networkNameArray.Count())
            {
                networkStatus.networkCards = NetworkInterface.GetAllNetworkInterfaces();
                monitorNetworkCount = networkNameArray.Count();

            }
            // Fills networkStatus.lanPortStatus, which is then copied into the snapshot and into
            // mappings 0, 1, 2 and so on, in order.
            MonitorItem.GetNetworkStatusFromDevice(ref networkStatus, networkNameArray);
            
            foreach (MonitorItem.MXNetworkItemStatus network in networkStatus.lanPortStatus)
            {
                dataPoorOfNetworkStatus.lanPortStatus.Add(network);

                // update info to shared memory
                sharedMemory.UpdateSharedMemory(
                    handleOfNetworkStatus[current],
                    dataPoorOfNetworkStatus.lanPortStatus[current]);

                current++;
            }

        }

        /// <summary>
        /// Update Serial port Status to shared memory
        /// </summary>
        public void UpdateSerialStatus()
        {
            MonitorItem.MXSerialStatus serialStatus = new MonitorItem.MXSerialStatus();

            // Only eachPortInUse is copied from the reading into the published struct.
            MonitorItem.GetSerialPortStatusFromDevice(ref serialStatus);

            dataPoorOfSerialStatus.eachPortInUse = serialStatus.eachPortInUse;

            // update info to shared memory
            sharedMemory.UpdateSharedMemory(
                handleOfSerialStatus,
                dataPoorOfSerialStatus);
        }

        /// <summary>
        /// Update RAID status to shared memory
        /// </summary>
        public void UpdateRaidStatus()
        {
            List<MonitorItem.MXraidStatus> raidArray = new List<MonitorItem.MXraidStatus>();
            MonitorItem.GetRaidStatusFromDevice(ref raidArray);
            // Volume count from this tick's probe, published before the volume entries.
            dataPoorOfRAIDItemCount = raidArray.Count();

            sharedMemory.UpdateSharedMemory(
                    handleOfRAIDItemCount,
                    dataPoorOfRAIDItemCount);

            // Volume i goes to slot i. Slots beyond the count keep their older data.
            for (int i = 0; i < raidArray.Count(); i++)
            {
                dataPoorOfRaidStatus[i] = raidArray[i];

                sharedMemory.UpdateSharedMemory(
                   handleOfRaidStatus[i],
                   dataPoorOfRaidStatus[i]);
            }

            // The Intel RAID disks take their drive ports from the present disks that
            // UpdateDiskStatus published, matched by serial number.
            List<MonitorItem.MappingDisk> mappingDisk = new List<MonitorItem.MappingDisk>();
            // Only disks marked present are offered for matching. This depends on UpdateDiskStatus
            // having refreshed the snapshot earlier in the tick.
            foreach (var diskInfo in dataPoorOfDiskStatus.diskInfo.Where(diskInfo => diskInfo.isDiskExist))
            {
                mappingDisk.Add(new MonitorItem.MappingDisk { serialNumber = diskInfo.serialNumber, drivePort = (int)diskInfo.drivePort });
            }

            List<MonitorItem.MXIntelRaidStaruct> intelRaidArray = new List<MonitorItem.MXIntelRaidStaruct>();
            MonitorItem.GetIntelRaidStructInfoFromDevice(ref intelRaidArray, mappingDisk);

            // Publishes the number of Intel RAID volumes, then for each volume its disk count and
            // each of its disks.
            sharedMemory.UpdateSharedMemory(
                    handleOfIntelRaidCount,
                    intelRaidArray.Count());

            for (int i = 0; i < intelRaidArray.Count(); i++)
            {
                sharedMemory.UpdateSharedMemory(
                    handleOfIntelRaidDiskCount[i],
                    intelRaidArray[i].raidDisk.Count());

                for (int j = 0; j < intelRaidArray[i].raidDisk.Count(); j++)
                {
                    sharedMemory.UpdateSharedMemory(
                        handleOfIntelRaidDiskStatus[i, j],
                        intelRaidArray[i].raidDisk[j]);
                }
            }
        }

        /// <summary>
        /// Stops the named service and waits up to the timeout for it to stop, then starts it with
        /// whatever time remains. Example: a 10000 ms timeout with a stop that takes 3000 ms leaves
        /// up to 7000 ms for the start. Any exception, including a wait that times out, is
        /// swallowed, so the caller gets no result.
        /// </summary>
        public void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
        }
        #endregion

        /////////////////////////////////////////////////////////////////////////
        #region Window Component Designer generated code
        /////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on an explicit Dispose call, never from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName identifies this service to the service control manager.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Selmeria Proactive Monitor Service";
        }

        #endregion
    }
}
