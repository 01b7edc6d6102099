/*
 * Finds the RAID command-line tool that matches this machine's SATA controller driver and copies
 * it to rstcli.exe beside the executable. Main reads the model name and serial number, looks up
 * the controller's hardware ID in the device profile, and asks WMI for that device's driver
 * version. It then builds the versioned file name from the version's first two fields and the OS
 * bitness. Any exception along the way ends as the "Not Raid mode" message, and every path shown
 * returns 0.
 */
using System;
using System.IO;
using System.Management;
using System.Threading;
using HardwareMonitor;
using Microsoft.Win32;
using jaltanex;
using static HardwareMonitor.MonitorItem;


namespace GetCLIToolPath
{
    class Program
    {
        static int Main(string[] args)
        {
            string driverVersion = string.Empty;
            string hardwareID = string.Empty;

            // The base directory becomes the working directory so that the relative file names
            // given to File.Copy resolve next to the executable, not in the caller's directory.
            System.IO.Directory.SetCurrentDirectory(
            AppDomain.CurrentDomain.BaseDirectory);
            System.Console.WriteLine(Directory.GetCurrentDirectory());

            try
            {
                ModelInfo modelInfo = default(ModelInfo);
                GetModelInfo(ref modelInfo);
                Console.WriteLine("Model Name: {0}, Serial Number: {1}", modelInfo.modelName, modelInfo.serialNumber);

                dynamic deviceProfile = DeviceProfile.ReadJsonDeviceProfileFile(modelInfo);
                hardwareID = deviceProfile[modelInfo.modelName][modelInfo.serialNumber]["SATAControllerID"];

                Console.WriteLine("hardwareID = {0}", hardwareID);

                // A profile value of "None" means the controller has no RAID support, so the
                // method returns before querying WMI or copying files.
                if (string.Compare(hardwareID, "None") == 0)
                {
                    Console.WriteLine("Device does not support Raid.");
                    return 0;
                }

                
                GetDriverVersionOfSATAController(hardwareID, ref driverVersion);
                Console.WriteLine("driver version: " + driverVersion);

                // For a version "17.5.0.1017", subString[0] and subString[1] are "17" and "5",
                // giving "rstcli64_17.5.exe" on a 64-bit OS. An empty version splits into one
                // element, so subString[1] throws and the catch below handles it.
                string[] subString = driverVersion.Split('.');
                string originFileName = string.Empty;
                string newFileName = "rstcli.exe";
                if (Environment.Is64BitOperatingSystem)
                {
                    originFileName = string.Format("rstcli64_{0}.exe", subString[0] + "." + subString[1]);
                }
                else
                {

                    originFileName = string.Format("rstcli_{0}.exe", subString[0] + "." + subString[1]);
                }


                Console.WriteLine("originFileName: " + originFileName);
                Console.WriteLine("newFileName: " + newFileName);

                // Passing true overwrites an existing rstcli.exe, and a missing source file throws
                // into the catch.
                File.Copy(originFileName, newFileName, true);
                Thread.Sleep(1000);
            }
            catch (Exception)
            {
                // Lookup failures, missing profile keys, a short version string and copy errors
                // all produce this same message.
                Console.WriteLine("Not Raid mode");

            }

            return 0;
            

        }

        public static void GetModelName(ref string modelName)
        {
            string sCPUName = "";
            GetDeviceName(ref sCPUName);
            modelName = sCPUName;

        }

        public static void GetDriverVersionOfSATAController(string hardwareID, ref string driverVersion) {
           
            // Escaped backslashes and quotes keep the ID as it is inside the WQL literal, and the
            // trailing % matches it as a prefix.
            string safeHardwareID = hardwareID == null ? null : hardwareID.Replace("\\", "\\\\").Replace("'", "\\'");
            string query = string.Format("SELECT * FROM Win32_PnPSignedDriver WHERE DeviceID LIKE '{0}%'", safeHardwareID);

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);

                // When several drivers match the prefix, the last one enumerated sets the version.
                // With no match, driverVersion keeps its incoming value.
                foreach (ManagementObject obj in searcher.Get())
                {
                    driverVersion = Convert.ToString(obj["DriverVersion"]);
                }
            }
            catch (ManagementException ex)
            {
                // WMI errors are only printed, so the caller continues with whatever driverVersion
                // already held.
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
            }

        }
    }
}
