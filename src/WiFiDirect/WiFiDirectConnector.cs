using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;

namespace Quavilor.SecondScreen.Network.WiFiDirect
{
    /// <summary>
    /// Wi-Fi Direct Connector
    /// <para/>Holds the connection of the last ConnectWiFiDirectAsync until the next one or
    /// Dispose closes it.
    /// </summary>
    public class WiFiDirectConnector : IDisposable
    {
        /// <summary>
        /// The device of the last connection, kept so that it is closed, not dropped.
        /// </summary>
        private WiFiDirectDevice wiFiDirectDevice_;

        /// <summary>
        /// Close the connection held by this connector.
        /// </summary>
        public void Dispose()
        {
            wiFiDirectDevice_?.Dispose();
            wiFiDirectDevice_ = null;
        }

        /// <summary>
        /// Request to pair with a device.
        /// </summary>
        /// <param name="pairing">Device pairing</param>
        /// <returns>DevicePairingResultStatus</returns>
        public async Task<DevicePairingResultStatus> RequestPairDeviceAsync(DeviceInformationPairing pairing)
        {
            // Kept outside the try so the handler can be attached, used and detached on the same
            // pairing object.
            DeviceInformationCustomPairing customPairing_ = null;
            DevicePairingResultStatus result = DevicePairingResultStatus.Failed;

            try
            {
                if ((pairing == null) ||
                    !(pairing.CanPair))
                {
                    // Returns Failed when there is no pairing object or the device
                    // cannot be paired.
                    return result;
                }


                bool isPaired = pairing.IsPaired;
                Log.Write("isPaired = " + isPaired.ToString());

                // Specify custom pairing in the Pairing property.
                // This gets access to the Pairing events, which allow for
                // custom association and provide a Pin when one is
                // required for paired or un-paired devices.

                customPairing_ = pairing.Custom;
                // The handler must be attached before PairAsync so the ConfirmOnly request can be
                // accepted during pairing.
                customPairing_.PairingRequested += OnPairingRequested;

                // Start an async operation to pair the
                // device using a specific DevicePairingKinds

                DevicePairingKinds ceremoniesSelected = DevicePairingKinds.ConfirmOnly;
                DevicePairingProtectionLevel protectionLevelSelected = DevicePairingProtectionLevel.Default;

                Log.Write("protectionLevelSelected = " + protectionLevelSelected.ToString("D"));

                var task = customPairing_.PairAsync(ceremoniesSelected, protectionLevelSelected);
                // Blocks the calling thread until pairing finishes instead of awaiting, so this
                // async method does not yield while pairing.
                task.AsTask().Wait();
                DevicePairingResult pairResult_ = task.GetResults();

                result = pairResult_.Status;
                Log.Write("pairResult_.Status = " + pairResult_.Status.ToString());
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }
            finally
            {
                // Detached on every path, also when pairing throws.
                if (customPairing_ != null)
                {
                    customPairing_.PairingRequested -= OnPairingRequested;
                }
            }

            return result;
        }


        /// <summary>
        /// Connect to targeted device.
        /// </summary>
        /// <param name="device">Device information</param>
        /// <returns>WiFiDirectConnectionStatus</returns>
        public async Task<WiFiDirectConnectionStatus> ConnectWiFiDirectAsync(DeviceInformation device)
        {
            Log.Write("(+)");

            WiFiDirectConnectionStatus connectionStatus = WiFiDirectConnectionStatus.Disconnected;

            if (device == null)
            {
                return connectionStatus;
            }

            try
            {
                Log.Write("FromIdAsync connecting...");

                WiFiDirectDevice wiFiDirectDevice = null;
                // Gives FromIdAsync 10 seconds; on timeout the cancellation throws, is logged, and
                // Disconnected is returned.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    wiFiDirectDevice = await WiFiDirectDevice.FromIdAsync(device.Id).AsTask(cts.Token);
                }
                if (wiFiDirectDevice == null)
                {
                    return connectionStatus;
                }

                // The previous connection is closed and this one is held until the next call or
                // Dispose.
                wiFiDirectDevice_?.Dispose();
                wiFiDirectDevice_ = wiFiDirectDevice;

                Log.Write("ConnectionStatus = " + wiFiDirectDevice.ConnectionStatus.ToString());
                // The status is read once, right after FromIdAsync returns; later changes on the
                // device are not reported.
                return wiFiDirectDevice.ConnectionStatus;
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }

            return connectionStatus;
        }

        private void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            Log.Write("ID : " + args.DeviceInformation.Id);

            // Only confirm-only requests are accepted; any other pairing kind is left unanswered
            // and that pairing does not complete.
            if (args.PairingKind == DevicePairingKinds.ConfirmOnly)
            {
                Log.Write("args.Accept()");
                args.Accept();
            }
        }
    }
}
