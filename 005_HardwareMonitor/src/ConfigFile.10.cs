/*
 * Loads and saves the HardwareMonitor.json settings file as a dynamic Newtonsoft object. Saving
 * parses the current file, lets each hardware section's writer update its part of that same
 * object, then writes the whole tree back indented, so keys no writer touches are kept. Reading
 * first points the current directory at the application base folder.
 */
using System;
using System.IO;
using System.IO.Ports;
using Selmeria.SystemManagement;
using System.Net.Mail;

using System.Net.NetworkInformation;
using System.Management;
using RAIDStatusLib;
using System.Timers;

using Newtonsoft.Json;
using System.Runtime.Remoting.Messaging;

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        public void ReadNetworkAlertSettingsFromConfigFile(ref dynamic jsonReader, ref NetworkAlertSettings networkAlertSettings)
        {
            // Each flag comes from the "Network" object of the parsed file and is converted to the
            // field's type at run time.
            networkAlertSettings.alertSetting.EnableAlarm       = jsonReader["Network"]["EnableAlarm"];
            networkAlertSettings.alertSetting.EnableAlertOutput = jsonReader["Network"]["EnableAlertOutput"];
            networkAlertSettings.alertSetting.EnableLog         = jsonReader["Network"]["EnableLog"];
        }
        public void WriteAlertSettingsToConfigFile(AlertSettings alertSettings)
        {
            dynamic jsonReader = ReadJSONConfigFile();

            WriteCPUAlertSettingsToConfigFile      (ref jsonReader, alertSettings.cpuAlertSettings       );
            WriteMemoryAlertSettingsToConfigFile   (ref jsonReader, alertSettings.memoryAlertSettings    );
            WritePartitionAlertSettingsToConfigFile(ref jsonReader, alertSettings.partitionAlertSettings );
            WriteMainboardAlertSettingsToConfigFile(ref jsonReader, alertSettings.mainboardAlertSettings );
            WriteNetworkAlertSettingsToConfigFile  (ref jsonReader, alertSettings.networkAlertSettings   );
            WriteDiskHealthAlertSettingsToConfigFile(ref jsonReader, alertSettings.diskHealthAlertSettings);

            String JsonStringfy = JsonConvert.SerializeObject(jsonReader, Formatting.Indented);
            
            // This relative path lands in the application folder only because ReadJSONConfigFile
            // just set the current directory.
            File.WriteAllText(".\\HardwareMonitor.json", JsonStringfy); 
        }
        public dynamic ReadJSONConfigFile()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);      
            return JsonConvert.DeserializeObject(File.ReadAllText(".\\HardwareMonitor.json"));
        }
    }
} 
