/*
 * Checks pairing followed by connecting. Paired ids are kept in a set for the whole process, so
 * each test uses ids of its own.
 */
using System;
using System.Threading.Tasks;
using Quavilor.SecondScreen.Network.WiFiDirect;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Xunit;

namespace Quavilor.SecondScreen.Network.Tests
{
    public class WiFiDirectConnectorTests
    {
        [Fact]
        public async Task PairedDevice_Connects()
        {
            WiFiDirectConnector connector = new WiFiDirectConnector();
            DeviceInformation device = await DeviceInformation.CreateFromIdAsync("WiFiDirect#paired-device");

            // Paired, not AlreadyPaired, because this id is new to the process. Paired also
            // requires that the connector accepted the confirm-only request; otherwise the result
            // would be RequiredHandlerNotRegistered or RejectedByHandler.
            Assert.Equal(DevicePairingResultStatus.Paired, await connector.RequestPairDeviceAsync(device.Pairing));
            Assert.Equal(WiFiDirectConnectionStatus.Connected, await connector.ConnectWiFiDirectAsync(device));
        }

        [Fact]
        public async Task MissingPairingOrUnpairedDevice_DoesNotConnect()
        {
            WiFiDirectConnector connector = new WiFiDirectConnector();
            DeviceInformation unpairedDevice = await DeviceInformation.CreateFromIdAsync("WiFiDirect#unpaired-device");

            // A null pairing gives Failed, and a null device gives Disconnected.
            Assert.Equal(DevicePairingResultStatus.Failed, await connector.RequestPairDeviceAsync(null));
            Assert.Equal(WiFiDirectConnectionStatus.Disconnected, await connector.ConnectWiFiDirectAsync(null));
            // FromIdAsync returns null for an id that was never paired.
            Assert.Equal(WiFiDirectConnectionStatus.Disconnected, await connector.ConnectWiFiDirectAsync(unpairedDevice));
        }
    }
}
