namespace HardwareMonitor
{
    using System;
    using System.IO;
    
    using Newtonsoft.Json;

    public class DeviceProfile
    {
        /// <summary>
        /// Flat copy of one serial number's entry in the profile file, with each device section
        /// held in its own nested struct.
        /// </summary>
        public struct DeviceProfileConfiguration
        {
            /// <summary>
            /// Super IO chip model name, formatted "TYPE-MODEL".
            /// </summary>
            public string superIO;
            /// <summary>
            /// Index offset of super IO, used by 'outb(something, superIOIndex)' hardware control.
            /// </summary>
            public int index;
            /// <summary>
            /// Data offset of super IO, used by 'outb(something, superIODataIndex)' hardware control.
            /// </summary>
            public int data;

            /// <summary>
            /// CPU monitoring configuration
            /// </summary>
            public CPUConfiguration cpuConfiguration;
            /// <summary>
            /// Memory monitoring configuration
            /// </summary>
            public MemoryConfiguration memoryConfiguration;
            /// <summary>
            /// Mainboard monitoring configuration
            /// </summary>
            public MainboardConfiguration mainboardConfiguration;
            /// <summary>
            /// Power indicator configuration
            /// </summary>
            public PowerIndicatorConfiguration powerIndicatorConfiguration;
            /// <summary>
            /// Local relay configuration
            /// </summary>
            public LocalRelayConfiguration localRelayConfiguration;
            /// <summary>
            /// Remote relay configuration
            /// </summary>
            public RemoteRelayConfiguration remoteRelayConfiguration;
        }
        public struct CPUConfiguration
        {
            public VoltageConfiguration voltage;
            public TemperatureConfiguration temperature;
        }
        public struct MemoryConfiguration
        {
            public VoltageConfiguration voltage;
        }
        public struct MainboardConfiguration
        {
            public VoltageConfiguration voltage;
            public TemperatureConfiguration temperature;
        }
        public struct VoltageConfiguration
        {
            /// <summary>
            /// Specifies if this device supported voltage metadata.
            /// </summary>
            public int supported;
            /// <summary>
            /// HEX[Address bus] reference for Super I/O monitoring chip, for I2C device, see '/lib/modules/' for more information.
            /// </summary>
            public int index;
            /// <summary>
            /// Voltage metadata offset, used for value modification by certain deverloper. i.e. Value - Offset
            /// </summary>
            public int offset;
        }
        public struct TemperatureConfiguration
        {
            /// <summary>
            /// Specifies if this device supports temperature metadata.
            /// </summary>
            public int supported;
            /// <summary>
            /// HEX[Address bus] reference for Super I/O monitoring chip, for I2C device, see '/lib/modules/' for more information.
            /// </summary>
            public int index;
            /// <summary>
            /// Temperature metadata offset, used for value modification by certain deverloper. i.e. Value - Offset
            /// </summary>
            public int offset;
        }
        public struct PowerIndicatorConfiguration
        {
            public int supported;
            public int address;
            public int offset;
        }
        public struct LocalRelayConfiguration
        {
            public int supported;
            public int address;
            public int offset;
        }
        public struct RemoteRelayConfiguration
        {
            public int supported;
            /// <summary>
            /// IPv4 address of remote I/O.
            /// </summary>
            public string address;
            /// <summary>
            /// Timeout until the connection establish.
            /// </summary>
            public int timeout;
            /// <summary>
            /// Relay output index, specifies which index to control.
            /// </summary>
            public int relayOutputIndex;
        }

        /// <summary>
        /// Fills the caller's struct in place. If a key is missing or null, the dynamic lookup or
        /// int conversion throws partway through, and the fields written before that keep their new
        /// values.
        /// </summary>
        public static void ReadDeviceProfile(MonitorItem.ModelInfo modelInfo, ref DeviceProfileConfiguration deviceProfileConfiguration)
        {
            // Each model has its own file, and inside it the entries are keyed again by model
            // name, then by serial number, so one file can hold several serial numbers of one
            // model.
            dynamic jsonReader = ReadJsonDeviceProfileFile(modelInfo);

            // Numeric values must be JSON numbers that fit in an int, since each one is converted
            // to int on assignment.
            deviceProfileConfiguration.index = jsonReader[modelInfo.modelName][modelInfo.serialNumber]["Index"];
            deviceProfileConfiguration.data = jsonReader[modelInfo.modelName][modelInfo.serialNumber]["Data"];
            // SuperIO is read as a string in the "TYPE-MODEL" form.
            deviceProfileConfiguration.superIO = jsonReader[modelInfo.modelName][modelInfo.serialNumber]["SuperIO"];
            // Sections are passed by ref because the configurations are structs; a by-value copy
            // would be filled and then lost.
            ReadCPUConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.cpuConfiguration);
            ReadMemoryConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.memoryConfiguration);
            ReadMainboardConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.mainboardConfiguration);
            ReadPowerIndicatorConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.powerIndicatorConfiguration);
            ReadLocalRelayConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.localRelayConfiguration);
            ReadRemoteRelayConfiguration(jsonReader[modelInfo.modelName][modelInfo.serialNumber], ref deviceProfileConfiguration.remoteRelayConfiguration);
        }

        /// <summary>
        /// Expects the serial-number object with a "CPU" section that holds both "Voltage" and
        /// "Temperature" objects, each with Supported, Index and Offset.
        /// </summary>
        public static void ReadCPUConfiguration(dynamic jsonReader, ref CPUConfiguration config)
        {
            config.voltage.supported = jsonReader["CPU"]["Voltage"]["Supported"];
            config.voltage.index = jsonReader["CPU"]["Voltage"]["Index"];
            config.voltage.offset = jsonReader["CPU"]["Voltage"]["Offset"];
            config.temperature.supported = jsonReader["CPU"]["Temperature"]["Supported"];
            config.temperature.index = jsonReader["CPU"]["Temperature"]["Index"];
            config.temperature.offset = jsonReader["CPU"]["Temperature"]["Offset"];
        }

        /// <summary>
        /// Memory has only a voltage section, so the JSON needs no "Temperature" object here.
        /// </summary>
        public static void ReadMemoryConfiguration(dynamic jsonReader, ref MemoryConfiguration config)
        {
            config.voltage.supported = jsonReader["Memory"]["Voltage"]["Supported"];
            config.voltage.index = jsonReader["Memory"]["Voltage"]["Index"];
            config.voltage.offset = jsonReader["Memory"]["Voltage"]["Offset"];
        }

        public static void ReadMainboardConfiguration(dynamic jsonReader, ref MainboardConfiguration config)
        {
            config.voltage.supported = jsonReader["Mainboard"]["Voltage"]["Supported"];
            config.voltage.index = jsonReader["Mainboard"]["Voltage"]["Index"];
            config.voltage.offset = jsonReader["Mainboard"]["Voltage"]["Offset"];
            config.temperature.supported = jsonReader["Mainboard"]["Temperature"]["Supported"];
            config.temperature.index = jsonReader["Mainboard"]["Temperature"]["Index"];
            config.temperature.offset = jsonReader["Mainboard"]["Temperature"]["Offset"];
        }

        /// <summary>
        /// Power indicator and local relay use the same Supported, Address and Offset keys, but
        /// each in its own section.
        /// </summary>
        public static void ReadPowerIndicatorConfiguration(dynamic jsonReader, ref PowerIndicatorConfiguration config)
        {
            config.supported = jsonReader["PowerIndicator"]["Supported"];
            config.address = jsonReader["PowerIndicator"]["Address"];
            config.offset = jsonReader["PowerIndicator"]["Offset"];
        }

        public static void ReadLocalRelayConfiguration(dynamic jsonReader, ref LocalRelayConfiguration config)
        {
            config.supported = jsonReader["LocalRelay"]["Supported"];
            config.address = jsonReader["LocalRelay"]["Address"];
            config.offset = jsonReader["LocalRelay"]["Offset"];
        }

        /// <summary>
        /// Address is read as a string, unlike the integer addresses of the power indicator and
        /// local relay.
        /// </summary>
        public static void ReadRemoteRelayConfiguration(dynamic jsonReader, ref RemoteRelayConfiguration config)
        {
            config.supported = jsonReader["RemoteRelay"]["Supported"];
            config.address = jsonReader["RemoteRelay"]["Address"];
            config.timeout = jsonReader["RemoteRelay"]["Timeout"];
            config.relayOutputIndex = jsonReader["RemoteRelay"]["RelayOutputIndex"];
        }

        /// <summary>
        /// The file is read and parsed again on every call, with no caching.
        /// </summary>
        public static dynamic ReadJsonDeviceProfileFile(MonitorItem.ModelInfo modelInfo)
        {
            // The relative path below resolves against the process current directory, so it is
            // pinned to the application folder first; otherwise the file would be looked up
            // wherever the process was started. This changes the working directory for the whole
            // process.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // A model name of X loads .\DeviceProfile\DeviceProfile[X].json. A missing file
            // throws, and the untyped DeserializeObject hands back a JObject that the callers
            // index dynamically.
            return JsonConvert.DeserializeObject(File.ReadAllText($@".\DeviceProfile\DeviceProfile[{modelInfo.modelName}].json"));
        }
    }
}
