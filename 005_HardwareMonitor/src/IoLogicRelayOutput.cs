using System;
using System.Net.Sockets;

namespace HardwareMonitor
{
    /// <summary>
    /// Alert output through the relay of the remote I/O module that the device profile's
    /// RemoteRelay section names, switched over Modbus/TCP.
    /// </summary>
    public class IoLogicRelayOutput : IAlertOutput
    {
        public void PerformAlertOutput(uint alertMode)
        {
            MonitorItem.ModelInfo modelInfo = new MonitorItem.ModelInfo();
            MonitorItem.GetModelInfo(ref modelInfo);
            DeviceProfile.DeviceProfileConfiguration deviceProfile = new DeviceProfile.DeviceProfileConfiguration();
            DeviceProfile.ReadDeviceProfile(modelInfo, ref deviceProfile);
            DeviceProfile.RemoteRelayConfiguration remoteRelay = deviceProfile.remoteRelayConfiguration;

            // Modbus/TCP header (transaction 1, protocol 0, 6 bytes follow, unit 1), then function 5,
            // write single coil, at the relay's index: 0xFF00 switches it on, 0x0000 off.
            int coilValue = alertMode == (uint)AlertMode.Start ? 0xFF00 : 0x0000;
            byte[] request = { 0, 1, 0, 0, 0, 6, 1, 5,
                (byte)(remoteRelay.relayOutputIndex >> 8), (byte)remoteRelay.relayOutputIndex,
                (byte)(coilValue >> 8), (byte)coilValue };

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Timeout is in milliseconds.
                    if (!client.ConnectAsync(remoteRelay.address, 502).Wait(remoteRelay.timeout))
                    {
                        Console.WriteLine("Remote I/O module {0} does not answer", remoteRelay.address);
                        return;
                    }
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = remoteRelay.timeout;
                    stream.Write(request, 0, request.Length);
                    // The module echoes the request once the coil is written.
                    stream.Read(new byte[request.Length], 0, request.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Remote I/O module {0}: {1}", remoteRelay.address, ex.Message);
            }
        }
    }
}
