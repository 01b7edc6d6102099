/*
 * Copies six integer CPU monitoring switches from the "CPU" section of an already parsed dynamic
 * JSON object into the caller's CPUMonitorSettings.
 */
using Newtonsoft.Json;

namespace HardwareMonitor {
    public partial class ConfigFile {
        public void ReadCPUItemSettingsFromConfigFile(ref dynamic jsonReader, ref CPUMonitorSettings cpuMonitorSettings) {
            cpuMonitorSettings.enableMonitorFunction = (int)jsonReader["CPU"]["EnableMonitorFunction"];
            // The JSON key names differ from the field names, so renaming either side means
            // updating this mapping to match.
            cpuMonitorSettings.cpuUsageInPercentage = (int)jsonReader["CPU"]["EnableUsageInPercentage"];
            cpuMonitorSettings.cpuUsageOfEachProcess = (int)jsonReader["CPU"]["EnableUsageEachProcess"];
            cpuMonitorSettings.cpuLogicCount = (int)jsonReader["CPU"]["EnableLogicCount"];
            cpuMonitorSettings.cpuTemperature = (int)jsonReader["CPU"]["EnableTemperature"];
            cpuMonitorSettings.cpuVoltage = (int)jsonReader["CPU"]["EnableVoltage"];
        }
    }
}
