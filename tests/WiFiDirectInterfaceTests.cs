/*
 * Checks the Wi-Fi Direct lookup on a machine without an adapter, and that its log masks MAC
 * addresses.
 */
using System.Linq;
using System.Net.NetworkInformation;
using Quavilor.SecondScreen.Network.WiFiDirect;
using Xunit;

namespace Quavilor.SecondScreen.Network.Tests
{
    // This machine has no Wi-Fi Direct adapter.
    public class WiFiDirectInterfaceTests
    {
        [Fact]
        public void GetWiFiDirectMacAddress_IsNullWithoutAnAdapter()
        {
            Assert.Null(WiFiDirectInterface.GetWiFiDirectInterface().GetWiFiDirectMacAddress());
        }

        [Fact]
        public void IsWiFiDirectInUse_IsFalseWithoutAnAdapter()
        {
            Assert.False(WiFiDirectInterface.GetWiFiDirectInterface().IsWiFiDirectInUse());
        }

        [Fact]
        public void Lookup_LogsOnlyTheFirstHalfOfEachMacAddress()
        {
            using (TraceCapture capture = new TraceCapture())
            {
                WiFiDirectInterface.GetWiFiDirectInterface();

                // Interfaces without a physical address, such as loopback, give an empty string
                // and are skipped.
                string[] macAddresses = NetworkInterface.GetAllNetworkInterfaces().Select(x => x.GetPhysicalAddress().ToString()).Where(x => x.Length > 0).ToArray();
                Assert.NotEmpty(macAddresses);
                foreach (string macAddress in macAddresses)
                {
                    Assert.DoesNotContain(macAddress, capture.Text);
                    // PhysicalAddress.ToString gives 12 hex digits, so MaskString keeps six and
                    // stars the rest. For example, 001A2B3C4D5E is logged as 001A2B******.
                    Assert.Contains($"MAC Address = {macAddress.Substring(0, 6)}******", capture.Text);
                }
            }
        }
    }
}
