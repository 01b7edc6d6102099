using System.Text;

namespace HardwareMonitor
{
    /// <summary>
    /// Alert output through the board's own digital output relay.
    /// </summary>
    public class LocalRelayOutput : IAlertOutput
    {
        public void PerformAlertOutput(uint alertMode)
        {
            string deviceName = string.Empty;
            MonitorItem.GetDeviceName(ref deviceName);
            Alert.SendAlert(new StringBuilder(deviceName), (int)alertMode);
        }
    }
}
