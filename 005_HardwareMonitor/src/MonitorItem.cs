/*
 * Collects a machine's hardware and system status and writes it into caller-supplied structs
 * passed by ref. CPU and memory figures come from performance counters and GlobalMemoryStatusEx.
 * Voltages, temperatures and the power indicator come from the native HwMonitorDll, using the
 * index and offset values in a DeviceProfileConfiguration. Partitions, disks, network adapters,
 * serial ports and RAID volumes are read through DriveInfo, mxDiskInfoLib, WMI and
 * NetworkInterface, CreateFile probes and the shared RAIDStatusParser. InitializeCPUCounter and
 * InitializeMemoryPerformanceCounter must run before the CPU and memory reads, and
 * GetPhysicalNetworkAdapters supplies the names that GetNetworkStatusFromDevice matches. SetupIni
 * reads and writes INI values in files relative to the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Threading;
using Selmeria.SystemManagement;
using System.Management;
using System.Linq;
using System.IO.Ports;
using RAIDStatusLib;
using static HardwareMonitor.DeviceProfile;
using Newtonsoft.Json;

namespace HardwareMonitor
{
    /// <summary>
    /// Holds only static fields and static methods besides its nested structs, so every caller in
    /// the process shares the counters and the RAID parser below.
    /// </summary>
    public class MonitorItem
    {
        public static int sensor_type_temperature = 0;
        public static int sensor_type_voltage = 1;
        public static int sensor_type_fan = 2;

        // for cpu
        public static PerformanceCounter cpuCounter; 
        /// <summary>
        /// Created empty by InitializeMemoryPerformanceCounter; GetMemoryStatusFromDevice sets its
        /// category and counter name on every read, so it holds no fixed meaning between calls.
        /// </summary>
        public static PerformanceCounter perfCounter;
        /// <summary>
        /// One counter per logical processor, with instance names "0", "1" and so on, built by
        /// InitializeCPUCounter; GetCpuStatusFromDevice packs the first eight of them into bytes.
        /// </summary>
        public static List<PerformanceCounter> cpuCounterList;



        /// <summary>
        /// With sequential layout and default packing, the uint fields align to four bytes, so
        /// three padding bytes follow cardIndex in the unmanaged form.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DATA_POOL
        {
            public byte cardIndex;
            public uint rxGoodOctetsI;
            public uint rxGoodOctetsA;
            public uint rxGoodOctetsB;
        }

        /// <summary>
        /// PassDiskInfoByDiskIndex fills this struct, so its field order and string sizes must
        /// match the native library's layout; each ByValTStr field is an inline buffer of SizeConst
        /// Unicode characters, the last of which holds the terminator.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 165 )]
        public struct MXDiskInfo
        {
            public uint drivePort;
            /// <summary>
            /// A bool field marshals by default as a four-byte Win32 BOOL, not a single byte.
            /// </summary>
            public bool isDiskExist;
            public uint totalDiskSize;
            public uint rawValue05;
            public uint rawValueC5;
            public uint rawValueC6;
            public uint AvgEraseCount;
            public uint life;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
            public string modelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public string serialNumber; 
            public uint slotStatus;
        }

        /// <summary>
        /// Filled by GetSerialPortStatusFromDevice as a bitmask over the COM ports found on the
        /// machine.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MXSerialStatus
        {
            public uint eachPortInUse;              //0:not in use / 1:using
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MXcpuStatus
        {
            /// <summary>
            /// Set from Environment.ProcessorCount, which counts logical processors, not physical
            /// cores.
            /// </summary>
            public uint logicCount;
            public uint averageUsageInPercentage;
            public uint eachCoreUsageInPercentage;
            public uint eachCoreUsageInPercentage2;

            /// <summary>
            /// GetCpuStatusFromDevice writes 0 instead when the sensor call throws, so 0 here does
            /// not always mean a real reading.
            /// </summary>
            public int temperature; //-1:not support             
            public int coreVoltage; //-1:not support      
            /// <summary>
            /// GetCpuStatusFromDevice sets this to the fixed number 3100 rather than to a sensor
            /// reading.
            /// </summary>
            public uint fanSpeed;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MXMemoryStatus
        {
            /// <summary>
            /// Derived by GetMemoryStatusFromDevice from the two size fields below, truncated to a
            /// whole percent.
            /// </summary>
            public uint totalUsageInPercentage;
            public uint totalSizeInMegaBytes;       
            public uint availableSizeInMegaBytes;

            /// <summary>
            /// Set to 0 when the sensor call throws, as with the CPU readings.
            /// </summary>
            public int memoryVoltage; //-1:not support
        }

        /// <summary>
        /// One entry per fixed or removable drive, filled by GetPartitionStatusFromDevice; drive
        /// holds a root name such as "C:\", which fits in the eight-character buffer.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 20)]
        public struct MXPartitionStatus
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string drive;
            public uint totalUsageInPercentage;
            public uint totalSizeInMegaBytes;       
            public uint availableSizeInMegaBytes;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 268)]
        public struct MXNetworkItemStatus
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] 
            public string netConnectionID; 
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] 
            public string netDescr;
            /// <summary>
            /// 1 when the adapter's operational status is Up, 0 for any other status.
            /// </summary>
            public uint connectionStatus;
            /// <summary>
            /// Holds the percentage times 100, so 12.34 % is stored as 1234 and full load as 10000.
            /// </summary>
            public uint networkUtilization;         
            public uint linkSpeed;                  //Mbps
        }

        /// <summary>
        /// Not marshaled; the caller must set lanPortStatus to a list and networkCards to the
        /// adapters to search before calling GetNetworkStatusFromDevice, which clears and refills
        /// the list.
        /// </summary>
        public struct MXNetworkStatus
        {
            public List<MXNetworkItemStatus> lanPortStatus; 
            public System.Net.NetworkInformation.NetworkInterface[] networkCards;
        }
        /// <summary>
        /// One RAID volume as reported by GetRaidStatusFromDevice, whose mode and redundancy codes
        /// come straight from RAIDStatusParser.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 38)]
        public struct MXraidStatus
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public string volumeName;
            public int raidMode;
            public int raidRedundancyStatus;
        }
        
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MXMainboardStatus
        {
            public int temperature; //-1:not support    
            public int voltage5V; //-1:not support   
            /// <summary>
            /// GetMainboardStatusFromDevice leaves this field untouched when the power indicator is
            /// unsupported and sets -1 only when the call throws.
            /// </summary>
            public int powerIndicator; //-1:not support     
        }

        public struct ModelInfo
        {
            public string modelName;
            /// <summary>
            /// GetModelInfo sets this to "SERIAL" followed by a single character taken from the
            /// board string, or to "SERIAL0".
            /// </summary>
            public string serialNumber;
        }

        /// <summary>
        /// The five fields of a 16-character board string as split by CheckBoardInfo.
        /// </summary>
        public struct PcbInfo
        {
            public string modelNameEng;
            public string modelNameNum;
            public string pcbSerial;
            public string pcbType;
            public string pcbVersion;
        }

        // for disk
        public struct MXDiskStatus
        {
            /// <summary>
            /// Must already hold at least as many entries as there are fixed and removable drives,
            /// because GetPartitionStatusFromDevice writes by index and never resizes.
            /// </summary>
            public MXPartitionStatus[] partitionStatus;
            /// <summary>
            /// Must already hold at least one entry per disk port reported by the native library.
            /// </summary>
            public MXDiskInfo[] diskInfo;
        }


        /// <summary>
        /// Links a disk serial number to its port; GetIntelRaidStructInfoFromDevice uses it to find
        /// the port of each RAID member disk.
        /// </summary>
        public struct MappingDisk
        {
            public string serialNumber;
            public Int32 drivePort;
        }//end of MappingDisk

        // for RAID
        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 48)]
        public struct MXRaidInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public string volumeName;
            public int raidMode;
            public int raidStatus;
        }

        [Serializable]
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Size = 48)]
        public struct MXRaidDisk
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string diskID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 30)]
            public string serialNumber;
            /// <summary>
            /// Taken from the first MappingDisk whose serial contains this disk's serial; when none
            /// matches, List.Find returns a default MappingDisk and this becomes 0.
            /// </summary>
            public int drivePort;
            public int diskStatus;
        }

        // for HDD
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MXIntelRaidStaruct
        {
            public MXRaidInfo raidInfo;
            public List<MXRaidDisk> raidDisk;
        }

        /// <summary>
        /// Both counts come from mxDiskInfoLib after a rescan in GetDiskInfoFromAPI.
        /// </summary>
        public struct MXDiskItemCount
        {
            public int physicalPortCount;    // Port Count (Disk count + Empty port count)
            public int physicalDiskCount;    // Real Disk count
        }

        /// <summary>
        /// Shared by both RAID methods; neither creates its own parser.
        /// </summary>
        public static RAIDStatusLib.RAIDStatusParser _raidStatusParser = new RAIDStatusLib.RAIDStatusParser();

        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_ALL = 0x10000000;
        internal const UInt32 FILE_SHARE_READ = 0x00000001;
        internal const UInt32 FILE_SHARE_WRITE = 0x00000002;
        /// <summary>
        /// CreateFile's handle is compared against this value through ToInt64, so the test works
        /// for both 32- and 64-bit pointers.
        /// </summary>
        internal const Int64 INVALID_HANDLE_VALUE = -1;
        internal const Int32 OPEN_EXISTING = 3;
        internal const Int32 FILE_ATTRIBUTE_NORMAL = 128;

        /// <summary>
        /// Used only to probe serial ports; each handle it opens here is closed at once.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);


        /// <summary>
        /// MEMORYSTATUSEX is passed as a class instance, so it goes by reference, and [In][Out]
        /// copies the filled values back into the object.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx([In][Out]MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Takes the first Model value of Win32_ComputerSystem; an empty result makes the index
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static void GetDeviceName(ref string modelName)
        {
            List<string> modelNameBuffer = new List<string>();
            WMI.GetWMIValue("Win32_ComputerSystem", "Model", ref modelNameBuffer);
            modelName = modelNameBuffer[0];
        }

        /// <summary>
        /// Prefers a 16-character board string from Win32_BaseBoard's ConfigOptions and falls back
        /// to the Win32_ComputerSystem model name with serial "SERIAL0" when that string is absent
        /// or fails CheckBoardInfo.
        /// </summary>
        public static void GetModelInfo(ref ModelInfo modelInfo)
        {
            // This one-element default fails the Length > 1 test below, so with no baseboard
            // instance the method takes the fallback branch.
            string[] configOptions = new string[1] { "" };

            ManagementObjectSearcher searcher_2 = new ManagementObjectSearcher("Select * from Win32_BaseBoard");
            foreach (ManagementObject queryObj in searcher_2.Get())
            {
                // Each instance overwrites the array, so only the last baseboard counts; a missing
                // property gives null, which the next test catches.
                configOptions = (string[])queryObj["ConfigOptions"];
            }

            // The tests run left to right and stop at the first false, so the index and the null
            // check guard CheckBoardInfo from a short array or a null entry.
            if (configOptions != null && configOptions.Length > 1 && configOptions[1] != null && CheckBoardInfo(configOptions[1]))
            {
                // For the board string "ABCDE1234-501002", the model name becomes "ABCDE1234-" and
                // the serial becomes "SERIAL5", from character 10.
                modelInfo.modelName = configOptions[1].Substring(0, 10);
                modelInfo.serialNumber = "SERIAL" + configOptions[1].Substring(10, 1);
            }
            else
            {
                //based Win client product
                ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                // If several instances exist, the last one's model name wins.
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    modelInfo.modelName = mo["Model"].ToString();
                    modelInfo.serialNumber = "SERIAL0";
                }

            }

        }//end of GetModelInfo

        /// <summary>
        /// Accepts only a 16-character string whose first five characters do not parse as an
        /// integer while the fields at 5–8, 10, 11–12 and 13–15 do; character 9 is never checked. A
        /// null argument throws at the Length test.
        /// </summary>
        public static bool CheckBoardInfo(string boardInfo)
        {
            if (boardInfo.Length == 16)
            {
                // 解析 PCB 資訊字串
                PcbInfo pcbInfo = new PcbInfo();
                pcbInfo.modelNameEng = boardInfo.Substring(0, 5);
                pcbInfo.modelNameNum = boardInfo.Substring(5, 4);
                pcbInfo.pcbSerial    = boardInfo.Substring(10, 1);
                pcbInfo.pcbType      = boardInfo.Substring(11, 2);
                pcbInfo.pcbVersion   = boardInfo.Substring(13, 3);

                // The parsed numbers are discarded; only whether each parse succeeded matters.
                int num = 0;
                bool isMatch1 = int.TryParse(pcbInfo.modelNameEng, out num);
                bool isMatch2 = int.TryParse(pcbInfo.modelNameNum, out num);
                bool isMatch3 = int.TryParse(pcbInfo.pcbSerial, out num);
                bool isMatch4 = int.TryParse(pcbInfo.pcbType, out num);
                // int.TryParse accepts a leading sign and surrounding spaces, so a field such as "
                // 1" or "-1" still counts as numeric.
                bool isMatch5 = int.TryParse(pcbInfo.pcbVersion, out num);

                if (!isMatch1 && isMatch2 && isMatch3 && isMatch4 && isMatch5)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else {
                return false;
            }
        }//end of CheckBoardInfo

        /// <summary>
        /// A new StringBuilder replaces the caller's, which is why the parameter is ref; it holds
        /// the first SMBIOSBIOSVersion value, and an empty result throws.
        /// </summary>
        public static void GetBiosVersion(ref StringBuilder lpBiosVersion)
        {
            List<string> biosVersionList = new List<string>();
            WMI.GetWMIValue("Win32_BIOS", "SMBIOSBIOSVersion", ref biosVersionList);
            lpBiosVersion = new StringBuilder(biosVersionList[0]);
        }

        // for DLL API
        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetSerialNumber(StringBuilder lpSerialNumber);

        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetSensorValueByType([In] StringBuilder deviceName, [In] int sensorType, [In] int sensorIndex, [In][Out] ref int sersorData);

        /// <summary>
        /// Callers pass the profile's index and data values as sioIndex and sioData, and the
        /// temperature entry's index and offset as msrIndex and msrOffset.
        /// </summary>
        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetCPUTemperatureSensorValue([In] int sioIndex, [In] int sioData,
                                                          [In] int msrIndex, [In] int msrOffset, [In][Out] ref int sersorData);

        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetMainboardTemperatureSensorValue([In] int sioIndex, [In] int sioData,
                                                                     [In] int index,
                                                                     [In][Out] ref int sersorData);

        /// <summary>
        /// Shared by the CPU, memory and mainboard voltage reads; the bool result is ignored
        /// everywhere in this class, so only the ref value counts.
        /// </summary>
        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVoltageSensorValue([In] int sioIndex, [In] int sioData,
                                                         [In] int index, [In] int offset,
                                                         [In][Out] ref int sersorData);

        /// <summary>
        /// Unlike the sensor reads, this call takes the profile's address and offset directly, with
        /// no index or data pair.
        /// </summary>
        [DllImport("HwMonitorDll.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPowerIndicator([In] int address, [In] int offset, [In][Out] ref int lpPowerIndecator);

        /// <summary>
        /// Rescans the disks; GetDiskInfoFromAPI calls it before reading the counts or any disk, so
        /// those reads see the latest scan.
        /// </summary>
        [DllImport("mxDiskInfoLib.dll", CharSet = CharSet.Unicode)]
        public static extern bool GetTotalDiskInfo();

        [DllImport("mxDiskInfoLib.dll")]
        public static extern int GetTotalDiskCount();

        [DllImport("mxDiskInfoLib.dll")]
        public static extern int GetTotalPortCount();

        /// <summary>
        /// Copies one port's data into the referenced struct, so the target slot must already exist
        /// in the caller's array.
        /// </summary>
        [DllImport("mxDiskInfoLib.dll", CharSet = CharSet.Unicode)]
        public static extern void PassDiskInfoByDiskIndex(int diskIndex, ref MXDiskInfo InfoDatas);
        //end of DLL API


        public static void GetCpuStatusFromDevice(DeviceProfileConfiguration config, ref MXcpuStatus cpuStatus)
        {
            // Fills usage from the performance counters and voltage and temperature from the
            // native library. InitializeCPUCounter must have run first, or the counter fields are
            // null.
            cpuStatus.logicCount = (uint)Environment.ProcessorCount;
            // A rate counter needs two samples, so the first NextValue on a new counter returns 0;
            // later calls measure since the previous call.
            cpuStatus.averageUsageInPercentage = (uint)GetCurrentCpuUsage();

            // Both packed fields are reset before the += below, because the ref struct may still
            // hold a previous reading.
            cpuStatus.eachCoreUsageInPercentage = 0;
            cpuStatus.eachCoreUsageInPercentage2 = 0;

            for (int iteratorLogicCountt = 0; iteratorLogicCountt < cpuCounterList.Count; ++iteratorLogicCountt)
            {
                if (iteratorLogicCountt < 4)
                {
                    // Each core's percentage is cut to a whole number and packed into its own
                    // byte: core n goes into bits 8n to 8n+7. Cores 0 to 3 go into this field and
                    // cores 4 to 7 into the second one; later cores have no byte. For example,
                    // core0 = 10 and core1 = 20 give 10 + (20 << 8) = 5130. A byte is enough
                    // because a percentage is at most 100.
                    cpuStatus.eachCoreUsageInPercentage += (uint)cpuCounterList[iteratorLogicCountt].NextValue() << 8 * iteratorLogicCountt;
                }
                else if (iteratorLogicCountt < 8)
                {
                    // Same packing, shifted down by four, so core 4 fills bits 0–7 of the second
                    // field: core4 = 5 and core5 = 7 give 5 + (7 << 8) = 1797.
                    cpuStatus.eachCoreUsageInPercentage2 += (uint)cpuCounterList[iteratorLogicCountt].NextValue() << 8 * (iteratorLogicCountt - 4);
                }
            }

            // Each sensor has three outcomes: supported gives the native reading, unsupported
            // gives -1, and any exception (for example DllNotFoundException when HwMonitorDll
            // cannot be loaded) gives 0.
            try
            {
                if (config.cpuConfiguration.voltage.supported == 1)
                {
                    // Uses the profile's shared index and data values together with the CPU
                    // voltage entry's index and offset.
                    GetVoltageSensorValue(config.index, config.data, config.cpuConfiguration.voltage.index, config.cpuConfiguration.voltage.offset,
                        ref cpuStatus.coreVoltage);
                }
                else
                {
                    cpuStatus.coreVoltage = -1;
                }
            }
            catch (Exception ex)
            {
                cpuStatus.coreVoltage = 0;
            }


            try
            {
                if (config.cpuConfiguration.temperature.supported == 1)
                {
                    GetCPUTemperatureSensorValue(config.index, config.data, config.cpuConfiguration.temperature.index, config.cpuConfiguration.temperature.offset, ref cpuStatus.temperature);
                }
                else
                {
                    cpuStatus.temperature = -1;
                }
            }
            catch (Exception ex)
            {
                cpuStatus.temperature = 0;
            }

            // A fixed number, written on every call.
            cpuStatus.fanSpeed = 3100;
        }//end of GetCpuStatusFromDevice
        /// <summary>
        /// Creates the read-only _Total counter and one counter per logical processor; calling it
        /// again replaces both with fresh counters, which restart their first-sample zero.
        /// </summary>
        public static void InitializeCPUCounter()
        {
            cpuCounter = new PerformanceCounter("Processor",
                "% Processor Time",
                "_Total",
                true);
            cpuCounterList = new List<PerformanceCounter>();

            int numCPU;
            numCPU = 0;
            int CPUMax;
            CPUMax = Environment.ProcessorCount;
            for (numCPU = 0; numCPU < CPUMax; numCPU++)
            {
                // Built empty and then configured by property, with the instance name set to the
                // processor number as text.
                PerformanceCounter aCPUCounter = new PerformanceCounter();

                aCPUCounter.CategoryName = "Processor";
                aCPUCounter.CounterName = "% Processor Time";
                aCPUCounter.InstanceName = numCPU.ToString();

                cpuCounterList.Add(aCPUCounter);

            }
        }
        /// <summary>
        /// Returns the _Total processor time as a percentage; cpuCounter must already exist.
        /// </summary>
        public static float GetCurrentCpuUsage()
        {
            return cpuCounter.NextValue();
        }//end of GetCurrentCpuUsage

        /// <summary>
        /// Reads total physical memory in bytes and converts it to MB, then takes free MB from the
        /// Memory "Available MBytes" counter. Usage is (total − available) / total × 100, so 8192
        /// MB total with 2048 MB free gives 6144 / 8192 = 0.75, or 75 %.
        /// </summary>
        public static void GetMemoryStatusFromDevice(DeviceProfileConfiguration config, ref MXMemoryStatus memoryStatus)
        {
            MEMORYSTATUSEX msex = new MEMORYSTATUSEX();


            GlobalMemoryStatusEx(msex);
            memoryStatus.totalSizeInMegaBytes = (uint)(msex.ullTotalPhys / 1024 / 1024);
            // perfCounter must come from InitializeMemoryPerformanceCounter; its names are set
            // here on every call before the read.
            perfCounter.CategoryName = "Memory";
            perfCounter.CounterName = "Available MBytes";
            memoryStatus.availableSizeInMegaBytes = (uint)perfCounter.NextValue();


            // The float result is truncated toward zero by the cast, so 74.9 % becomes 74.
            memoryStatus.totalUsageInPercentage = (uint)(((float)(memoryStatus.totalSizeInMegaBytes - memoryStatus.availableSizeInMegaBytes) / memoryStatus.totalSizeInMegaBytes) * 100.0f);

            // Same three outcomes as the CPU sensors: reading, -1 when unsupported, 0 on an
            // exception.
            try
            {
                if (config.memoryConfiguration.voltage.supported == 1)
                {
                    GetVoltageSensorValue(config.index, config.data, config.memoryConfiguration.voltage.index, config.memoryConfiguration.voltage.offset,
                        ref memoryStatus.memoryVoltage);
                }
                else
                {
                    memoryStatus.memoryVoltage = -1;
                }
            }
            catch (Exception ex)
            {
                memoryStatus.memoryVoltage = 0;
            }

        }//end of GetMemoryStatusFromDevice


        /// <summary>
        /// Creates the counter without a category or name; GetMemoryStatusFromDevice supplies those
        /// on each read.
        /// </summary>
        public static void InitializeMemoryPerformanceCounter()
        {
            perfCounter = new PerformanceCounter();
        }

        /// <summary>
        /// Each of the three readings runs in its own try, so one failing call does not stop the
        /// others; powerIndicator differs from the other two by using -1 on failure and no value
        /// when unsupported.
        /// </summary>
        public static void GetMainboardStatusFromDevice(DeviceProfileConfiguration config, ref MXMainboardStatus mainboardStatus)
        {
            try
            {
                if (config.powerIndicatorConfiguration.supported == 1)
                {
                    GetPowerIndicator(config.powerIndicatorConfiguration.address, config.powerIndicatorConfiguration.offset,
                        ref mainboardStatus.powerIndicator);
                }
            }
            catch (Exception ex)
            {
                mainboardStatus.powerIndicator = -1;
            }

            try
            {
                if (config.mainboardConfiguration.voltage.supported == 1)
                {
                    GetVoltageSensorValue(config.index, config.data,
                    config.mainboardConfiguration.voltage.index, config.mainboardConfiguration.voltage.offset,
                    ref mainboardStatus.voltage5V);
                }
                else
                {
                    mainboardStatus.voltage5V = -1;
                }
            }
            catch (Exception ex)
            {
                mainboardStatus.voltage5V = 0;
            }

            try
            {
                if (config.mainboardConfiguration.temperature.supported == 1)
                {
                    // The mainboard temperature call takes only an index and no offset, unlike the
                    // CPU and voltage reads.
                    GetMainboardTemperatureSensorValue(config.index, config.data, config.mainboardConfiguration.temperature.index,
                        ref mainboardStatus.temperature);
                }
                else
                {
                    mainboardStatus.temperature = -1;
                }
            }
            catch (Exception ex)
            {
                mainboardStatus.temperature = 0;
            }
        }//end of GetMainboardStatusFromDevice

        /// <summary>
        /// Writes one slot per fixed or removable drive, in the order DriveInfo.GetDrives returns
        /// them, starting at index 0; more drives than slots throws IndexOutOfRangeException.
        /// </summary>
        public static void GetPartitionStatusFromDevice(ref MXDiskStatus diskStatus)
        {
            DriveInfo[] Drives = DriveInfo.GetDrives();
            //It will store all valid partition info but not removable partition

            int partitionCnt = 0;
            foreach (DriveInfo drive in Drives.Where(drive => drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
            {
                // Name is the root path, such as "C:\".
                diskStatus.partitionStatus[partitionCnt].drive = drive.Name;
                // A drive that is not ready, such as a card reader without a card, has no sizes
                // to read and keeps zeros.
                if (drive.IsReady)
                {
                    diskStatus.partitionStatus[partitionCnt].availableSizeInMegaBytes = (uint)(drive.AvailableFreeSpace / 1024 / 1024);
                    diskStatus.partitionStatus[partitionCnt].totalSizeInMegaBytes = (uint)(drive.TotalSize / 1024 / 1024);
                    // Example: 500000 MB total with 125000 MB free gives 375000 / 500000 × 100 =
                    // 75.
                    diskStatus.partitionStatus[partitionCnt].totalUsageInPercentage = (uint)((((float)(diskStatus.partitionStatus[partitionCnt].totalSizeInMegaBytes - diskStatus.partitionStatus[partitionCnt].availableSizeInMegaBytes) / diskStatus.partitionStatus[partitionCnt].totalSizeInMegaBytes) * 100));
                }
                // The index advances for not-ready drives too, so each such drive keeps a slot
                // with its name and whatever sizes the slot already held.
                ++partitionCnt;
            }//end of foreach
        }//end of GetPartitionStatusFromDevice

        /// <summary>
        /// Rescans through mxDiskInfoLib, stores the port and disk counts, and copies every port's
        /// data into diskStatus.diskInfo by port index.
        /// </summary>
        public static void GetDiskInfoFromAPI(ref MXDiskItemCount diskItemCount, ref MXDiskStatus diskStatus)
        {
            // The named mutex is shared with any thread or process that opens the same name.
            // Requesting initial ownership succeeds only when this call creates the mutex, which
            // sets mute to true; otherwise the code must wait for it.
            Mutex m = new Mutex(true, "GetDiskInfoFromAPI", out bool mute);
            if (!mute)
            {
                m.WaitOne();
            }

            // The rescan, both counts and every per-port read all happen under one hold of the
            // mutex. Another caller's scan cannot run between them, and a failing one still
            // releases it.
            try
            {
                GetTotalDiskInfo();
                diskItemCount.physicalPortCount = GetTotalPortCount();
                diskItemCount.physicalDiskCount = GetTotalDiskCount();

                //Actually, count of port and disk are the same in the most of device!!!
                for (int itDiskCount = 0; itDiskCount < diskItemCount.physicalPortCount; ++itDiskCount)
                {
                    // Loops over ports, not disks, so empty ports also get a slot; diskInfo must
                    // have at least physicalPortCount entries.
                    PassDiskInfoByDiskIndex(itDiskCount, ref diskStatus.diskInfo[itDiskCount]);
                }
            }
            finally
            {
                m.ReleaseMutex();
                // Disposing closes this handle; the named mutex itself remains while another
                // handle to it exists.
                m.Dispose();
            }
        }

        //Get total size of drive
        private static long GetTotalFreeSpace(String driveName)
        {
            // Returns TotalSize, not free space, of the first ready drive whose Name equals
            // driveName exactly, such as "C:\", or -1 when none matches.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalSize;
                }
            }
            return -1;
        }//end of GetTotalFreeSpace
         //Get available size of drive
        private static long GetTotalAvailableSpace(String driveName)
        {
            // Returns AvailableFreeSpace, which takes the current user's disk quota into account,
            // or -1 when no ready drive has that name.
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.AvailableFreeSpace;
                }
            }
            return -1;
        }//end of GetTotalAvailableSpace

        /// <summary>
        /// Walks the names in order and, for each, every card whose Name compares equal, appending
        /// one item per match. A name with no card adds nothing, and two cards with one name add
        /// two items. Each Up card costs about 500 ms of sampling, so the call's duration grows
        /// with the number of Up adapters.
        /// </summary>
        public static void GetNetworkStatusFromDevice(ref MXNetworkStatus networkStatus, List<string> networkNameArray)
        {
            // The list is rebuilt from scratch on each call, so lanPortStatus must not be null.
            networkStatus.lanPortStatus.Clear();

            uint linkSpeed = 0; //Mbps
            double networkUtilization = 0.0;

            for (int networkIteratorCount = 0; networkIteratorCount < networkNameArray.Count(); ++networkIteratorCount)
            {
                foreach (var ittNetworkCard in networkStatus.networkCards)
                {
                    if (String.Compare(networkNameArray[networkIteratorCount], ittNetworkCard.Name) == 0)
                    {
                        MXNetworkItemStatus MXNetworkStatusTempItem = new MXNetworkItemStatus();

                        MXNetworkStatusTempItem.netConnectionID = ittNetworkCard.Name;
                        MXNetworkStatusTempItem.netDescr = ittNetworkCard.Description;

                        if (ittNetworkCard.OperationalStatus == OperationalStatus.Up)
                        {
                            // Speed is in bits per second, so a 1 Gbps link gives 1000000000 /
                            // 1000 / 1000 = 1000.
                            linkSpeed = (uint)(ittNetworkCard.Speed / 1000 / 1000); // "Mbps"
                            // Blocks the calling thread for about half a second while it samples
                            // traffic.
                            networkUtilization = GetNetworkUtilizationByData(ittNetworkCard);

                            MXNetworkStatusTempItem.connectionStatus = 1;
                            MXNetworkStatusTempItem.linkSpeed = linkSpeed;
                            MXNetworkStatusTempItem.networkUtilization = (uint)(networkUtilization * 100);
                        }
                        else
                        {
                            MXNetworkStatusTempItem.connectionStatus = 0;
                            MXNetworkStatusTempItem.linkSpeed = 0;
                            MXNetworkStatusTempItem.networkUtilization = 0;
                        }//Up & Down selection

                        networkStatus.lanPortStatus.Add(MXNetworkStatusTempItem);
                    }
                }
            }

        }//end of GetNetworkStatusFromDevice
        
        /// <summary>
        /// Lists NetConnectionID for WMI adapters marked physical that have a MAC address and whose
        /// PNPDeviceID does not contain "ROOT". The list is cleared first and sorted last, so
        /// GetNetworkStatusFromDevice reports ports in this sorted order.
        /// </summary>
        public static void GetPhysicalNetworkAdapters(ref List<string> networkNameArray)
        {
            networkNameArray.Clear();
            ManagementClass networkAdapters = new ManagementClass("Win32_NetworkAdapter");
            foreach (var item in networkAdapters.GetInstances().Cast<ManagementObject>().Where(x => (bool)x["PhysicalAdapter"] && x["MACAddress"] != null))
            {
                if (!item["PNPDeviceID"].ToString().Contains("ROOT"))
                {
                    networkNameArray.Add(item["NetConnectionID"].ToString());
                }
            }
            networkNameArray.Sort();
        }//end of GetPhysicalNetworkAdapters

        /// <summary>
        /// Takes two byte-count samples about 500 ms apart and turns the difference into a
        /// percentage of link speed, capped at 100. Example: 625000 bytes in 0.5 s on a 100000000
        /// bps link gives 8 × 625000 / 100000000 / 0.5 × 100 = 10 %. Returns 0 when no Up interface
        /// with the same Description is found on the second pass.
        /// </summary>
        public static double GetNetworkUtilizationByData(NetworkInterface networkInterface)
        {
            IPv4InterfaceStatistics statsFirst = networkInterface.GetIPv4Statistics();
            DateTime dtFirst = DateTime.Now;
            long signalSamples = (statsFirst.BytesSent + statsFirst.BytesReceived);

            System.Threading.Thread.Sleep(500);

            double bandwidthUtilization = 0;

            // The second sample comes from a fresh interface lookup, matched by Description, among
            // interfaces that are Up.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up))
            {
                if (string.Compare(networkInterface.Description, nic.Description) == 0)
                {
                    IPv4InterfaceStatistics statsLast = nic.GetIPv4Statistics();
                    DateTime dtLast = DateTime.Now;
                    double bytesTotal = (statsLast.BytesSent + statsLast.BytesReceived) - (signalSamples);

                    // When the sent or received count went backwards, 2^32 is added for each such
                    // counter. For example, sent going from 4294967000 to 200 is a difference of
                    // −4294966800, which becomes 496 after the addition.
                    if (bytesTotal < 0) //Adjust for the rare case when the bytes sent and/or received reset
                    {
                        if ((double)(statsLast.BytesSent - statsFirst.BytesSent) < 0)
                        {
                            bytesTotal += (Math.Pow(2, 32));
                        }
                        if ((double)(statsLast.BytesReceived - statsFirst.BytesReceived) < 0)
                        {
                            bytesTotal += (Math.Pow(2, 32));
                        }
                    }

                    TimeSpan span = dtLast - dtFirst;
                    // The bytes are multiplied by 8 to give bits, which are divided by the link
                    // speed in bits per second and by the elapsed seconds.
                    bandwidthUtilization = ((8 * bytesTotal) / (nic.Speed)) / (span.TotalSeconds) * 100;

                    if (bandwidthUtilization > 100)
                        bandwidthUtilization = 100;
                    return bandwidthUtilization;
                }
            }
            return bandwidthUtilization;
        }


        /// <summary>
        /// Builds the list of existing COM ports in numeric order, then tries to open each one. Any
        /// port that fails to open sets its bit in eachPortInUse, which is overwritten on every
        /// call.
        /// </summary>
        public static void GetSerialPortStatusFromDevice(ref MXSerialStatus serialPortStatus)
        {
            List<string> avaiableComPortList = new List<string>();
            uint portUsage = 0;
            string[] portsArray = SerialPort.GetPortNames();

            // The outer loop fixes numeric order, so COM2 comes before COM10 even if GetPortNames
            // lists COM10 first; names outside COM1–COM256 are never included.
            for (int comIndex = 1; comIndex <= 256; ++comIndex)
            {
                foreach (string itPortName in portsArray)
                {
                    if (string.Format("COM" + comIndex).CompareTo(itPortName) == 0)
                    {
                        avaiableComPortList.Add(itPortName);
                        break;
                    }
                }
            }

            for (int itComCount = 0; itComCount < avaiableComPortList.Count(); ++itComCount)
            {
                try
                {
                    // The \\.\ device prefix lets CreateFile open any COM port, including COM10
                    // and above, which the bare name cannot reach.
                    IntPtr g_hDev = CreateFile(@"\\.\" + avaiableComPortList[itComCount], GENERIC_READ, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

                    if (g_hDev.ToInt64() == INVALID_HANDLE_VALUE)
                    {
                        Console.WriteLine("Unable to open port");
                        // Bit n stands for the n-th port found, in numeric order, not for COMn. If
                        // only COM1 and COM3 exist, bit 0 is COM1 and bit 1 is COM3. A bit is set
                        // when the port cannot be opened because another program holds it.
                        portUsage |= 1u << itComCount;
                    }
                    else
                    {
                        // The probe handle is closed at once so the port does not stay held by
                        // this process.
                        CloseHandle(g_hDev);
                    }//end of inner if
                }
                catch (Exception ex)
                { //throw away!
                }
                finally
                {
                    GC.Collect(); // In order to manually delete - device link - there can not be any reference in memory. So after closing use GC to finish.  
                    // Blocks until the finalizers queued by that collection have run; this happens
                    // once for every port probed.
                    GC.WaitForPendingFinalizers();
                }
            }//end of outer foreach

            serialPortStatus.eachPortInUse = portUsage;

        }//end of GetSerialPortStatusFromDevice


        /// <summary>
        /// Asks the shared parser whether the device is in Intel firmware RAID mode and reads that
        /// or software RAID accordingly. The method then appends one item per volume to the
        /// caller's list without clearing it first. On an exception, modes and statuses are
        /// cleared, so nothing is appended.
        /// </summary>
        public static void GetRaidStatusFromDevice(ref List<MXraidStatus> raidStatus)
        {
            // Left unassigned here; all three fields are set before each Add, which satisfies the
            // compiler's definite-assignment rule for the struct.
            MXraidStatus raidStatusItem;

            List<Int32> raidModes = new List<int>();
            List<Int32> raidStatuses = new List<int>();
            List<String> raidVolumeName = new List<string>();


            try
            {
                if (_raidStatusParser.CheckRaidMode())
                {
                    _raidStatusParser.GetIntelFakeRaidInfo(ref raidModes, ref raidStatuses, ref raidVolumeName); //Cause sw&fw raid work differently, we must check which state device is.
                }
                else
                {
                    _raidStatusParser.GetSWRaidInfo(ref raidModes, ref raidStatuses, ref raidVolumeName); //Cause sw&fw raid work differently, we must check which state device is.
                }
            }
            catch (Exception exp)
            {
                raidModes.Clear();
                raidStatuses.Clear();
            }

            // The loop is bounded by the mode count, so the status and name lists must hold at
            // least as many entries.
            for (int raidCountIterator = 0; raidCountIterator < raidModes.Count(); ++raidCountIterator)
            {
                raidStatusItem.raidMode = raidModes[raidCountIterator];
                raidStatusItem.raidRedundancyStatus = raidStatuses[raidCountIterator];
                raidStatusItem.volumeName = raidVolumeName[raidCountIterator];
                raidStatus.Add(raidStatusItem);
            }
        }//end of GetRaidStatusFromDevice

        /// <summary>
        /// Runs only in Intel RAID mode. It appends one entry per volume, querying the volume's
        /// state by name and each member disk's state by its ID. No exception is caught here, so
        /// parser failures reach the caller.
        /// </summary>
        public static void GetIntelRaidStructInfoFromDevice(ref List<MXIntelRaidStaruct> intelRaidStructArray, List<MappingDisk> mappingDisk)
        {
            List<RAIDStatusParser.RaidStruct> raidStructList = new List<RAIDStatusParser.RaidStruct>();

            if (_raidStatusParser.CheckRaidMode())
            {
                _raidStatusParser.GetIntelRaidStructInfoByRstCli(ref raidStructList);

                foreach (var raidStructItem in raidStructList)
                {
                    MXIntelRaidStaruct tempIntelRaidStructArray = new MXIntelRaidStaruct
                    {
                        raidInfo = new MXRaidInfo
                        {
                            volumeName = raidStructItem.volumeName,
                            raidMode = raidStructItem.raidMode,
                            raidStatus = (int)_raidStatusParser.GetRaidStateByRstCli(raidStructItem.volumeName),
                        },
                        raidDisk = new List<MXRaidDisk>()
                    };
                    foreach (RAIDStatusParser.RaidDisk raidDisk in raidStructItem.raidDisk)
                    {
                        MXRaidDisk tempRaidDisk = new MXRaidDisk
                        {
                            diskID = raidDisk.diskID,
                            serialNumber = raidDisk.serialNumber,
                            diskStatus = (int)_raidStatusParser.GetSubDiskStateByRstCli(raidDisk.diskID),
                        };
                        // Matching uses Contains, so a mapping serial that has extra characters
                        // around the RAID disk's serial still matches; the first such entry wins.
                        MappingDisk tempDisk = mappingDisk.Find(v => v.serialNumber.Contains(raidDisk.serialNumber));
                        tempRaidDisk.drivePort = tempDisk.drivePort;

                        tempIntelRaidStructArray.raidDisk.Add(tempRaidDisk);
                    }//end of raidDisk foreach
                    intelRaidStructArray.Add(tempIntelRaidStructArray);
                }//end of raidStructList foreach
            }//end of raidModecheck if statement
        }//end of GetIntelRaidStructInfoFromDevice

    }//end of MonitorItem


    /// <summary>
    /// Reads and writes INI entries through the kernel32 profile-string functions, always in a file
    /// named relative to the current working directory.
    /// </summary>
    public class SetupIni
    {
        /// <summary>
        /// Overwritten with the current directory on every read or write, so it reflects only the
        /// last call.
        /// </summary>
        public String path;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		public void IniWriteValue(String Section, String Key, String Value, String inipath)
        {
            // The file path is the current directory plus a backslash plus inipath, so changing
            // the working directory between calls targets a different file.
            path = System.IO.Directory.GetCurrentDirectory(); // OS
            WritePrivateProfileString(Section, Key, Value, path + "\\" + inipath);
        }
        public string IniReadValue(String Section, String Key, String inipath)
        {
            path = System.IO.Directory.GetCurrentDirectory(); // OS
            // The buffer holds 255 characters, so longer values come back truncated, and a missing
            // key or file returns the empty default.
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, "", temp, 255, path + "\\" + inipath);
            return temp.ToString();
        }
    }//end of SetupIni
}
