/*
 * Copies on/off flags from the "Mainboard" and "Network" sections of an already parsed JSON
 * document into settings objects supplied by the caller, reading each value through dynamic
 * indexing.
 */
#region Using Directives

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endregion

namespace HardwareMonitor
{
    public partial class ConfigFile
    {
        /// <summary>
        /// Fills the caller's mainboard settings; each JSON value is converted to its field's type
        /// at run time, so a value that cannot be converted throws here.
        /// </summary>
        public void ReadMainboardItemSettingsFromConfigFile(ref dynamic jsonReader, ref MainboardMonitorSettings mainboardMonitorSettings)
        {
            mainboardMonitorSettings.enableMonitorFunction = jsonReader["Mainboard"]["EnableMonitorFunction"];
            mainboardMonitorSettings.mainboardPowerIndicator = jsonReader["Mainboard"]["EnablePowerIndicator"];
            mainboardMonitorSettings.mainboardTemperature = jsonReader["Mainboard"]["EnableTemperature"];
            mainboardMonitorSettings.mainboardVoltage = jsonReader["Mainboard"]["EnableVoltage"];
        }

        /// <summary>
        /// Network counterpart; since the settings parameter is ref, the assignments reach the
        /// caller's variable even if the settings type is a value type.
        /// </summary>
        public void ReadNetworkItemSettingsFromConfigFile(ref dynamic jsonReader, ref NetworkMonitorSettings networkMonitorSettings)
        {
            networkMonitorSettings.enableMonitorFunction = jsonReader["Network"]["EnableMonitorFunction"];
            networkMonitorSettings.connectionStatus = jsonReader["Network"]["EnableConnectionStatus"];
            networkMonitorSettings.linkSpeed = jsonReader["Network"]["EnableLinkSpeed"];
            networkMonitorSettings.networkUtilization = jsonReader["Network"]["EnableUtilization"];
        }

    }
}
