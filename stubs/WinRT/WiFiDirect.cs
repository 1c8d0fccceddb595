// Stand-in for the Windows Runtime's Windows.Devices.WiFiDirect, for the net10.0 build: there is no
// Wi-Fi Direct radio here. A device that the Windows.Devices.Enumeration stand-in has paired with
// connects, until Dispose (Close) closes the connection; any other id gives null. Only the members
// that the library calls.
using System;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.WiFiDirect
{
    /// <summary>
    /// The connection states of a Wi-Fi Direct device.
    /// </summary>
    public enum WiFiDirectConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>
    /// A connected Wi-Fi Direct device.
    /// </summary>
    public sealed class WiFiDirectDevice : IDisposable
    {
        private WiFiDirectConnectionStatus connectionStatus = WiFiDirectConnectionStatus.Connected;

        private WiFiDirectDevice()
        {
        }

        public WiFiDirectConnectionStatus ConnectionStatus
        {
            get { return connectionStatus; }
        }

        public void Dispose()
        {
            connectionStatus = WiFiDirectConnectionStatus.Disconnected;
        }

        public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId)
        {
            WiFiDirectDevice device = DeviceInformationPairing.PairedDeviceIds.Contains(deviceId) ? new WiFiDirectDevice() : null;
            return new AsyncOperation<WiFiDirectDevice>(device);
        }
    }
}
