/*
 * Runs each library operation once against the three command-line values and prints the result
 * next to the library's own log lines. Where a query exists, it reads the state both before and
 * after the change, so the console shows what the call did.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Quavilor.SecondScreen.Network.LocalHost;
using Quavilor.SecondScreen.Network.WiFi;
using Quavilor.SecondScreen.Network.WiFiDirect;
using Windows.Devices.Enumeration;

namespace Quavilor.SecondScreen.Network.Example
{
    /// <summary>
    /// Calls each of the library's jobs once, as a caller would, and prints each result on a line
    /// of its own, among the library's log lines.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // All three arguments are positional and required. With fewer, the usage goes to
            // standard error and the process exits with code 1 before anything is touched.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <app-container-sid> <devcon-folder> <wifi-direct-device-id>");
                return 1;
            }
            string sid = args[0];
            string devConFolder = args[1];
            string deviceId = args[2];

            // Log writes through Trace, so without this listener the library's log lines would not
            // reach the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            using (LoopbackExemption loopbackExemption = new LoopbackExemption())
            {
                // The same SID is queried both before and after the set call, so the two lines
                // show whether the exemption took.
                Console.WriteLine($"IsLoopbackExempted = {loopbackExemption.IsLoopbackExempted(sid)}");
                loopbackExemption.SetLoopbackExemption(sid);
                Console.WriteLine("SetLoopbackExemption done");
                Console.WriteLine($"IsLoopbackExempted = {loopbackExemption.IsLoopbackExempted(sid)}");
            }

            LoopbackDriverInstaller.InstallLoopbackDriver(devConFolder);
            Console.WriteLine("InstallLoopbackDriver done");
            LoopbackDriverInstaller.RemoveLoopbackDriver();
            Console.WriteLine("RemoveLoopbackDriver done");

            Console.WriteLine($"IsMobileHotspotOn = {MobileHotsot.IsMobileHotspotOn()}");
            MobileHotsot.TurnOffMobileHotspot();
            Console.WriteLine("TurnOffMobileHotspot done");
            Console.WriteLine($"IsMobileHotspotOn = {MobileHotsot.IsMobileHotspotOn()}");

            WiFiDirectInterface wiFiDirectInterface = WiFiDirectInterface.GetWiFiDirectInterface();
            byte[] macAddress = wiFiDirectInterface.GetWiFiDirectMacAddress();
            // Null means no adapter was found. Otherwise Convert.ToHexString prints uppercase hex
            // with no separators, for example { 0x00, 0x1A } as 001A.
            Console.WriteLine($"GetWiFiDirectMacAddress = {(macAddress == null ? "no Wi-Fi Direct adapter found" : Convert.ToHexString(macAddress))}");
            Console.WriteLine($"IsWiFiDirectInUse = {wiFiDirectInterface.IsWiFiDirectInUse()}");

            using WiFiDirectConnector connector = new WiFiDirectConnector();
            DeviceInformation device = await DeviceInformation.CreateFromIdAsync(deviceId);
            // Pairing has to come before connecting: WiFiDirectConnectorTests show that an
            // unpaired device comes back Disconnected.
            Console.WriteLine($"RequestPairDeviceAsync = {await connector.RequestPairDeviceAsync(device.Pairing)}");
            Console.WriteLine($"ConnectWiFiDirectAsync = {await connector.ConnectWiFiDirectAsync(device)}");

            if (OperatingSystem.IsWindows())
            {
                WiFiInterface wiFiInterface = WiFiInterface.Current;
                Console.WriteLine($"IsWiFiOn = {wiFiInterface.IsWiFiOn()}");
                wiFiInterface.TurnOnWiFi();
                Console.WriteLine("TurnOnWiFi done");
                // The handler is attached before RegisterNotification so that no change reported
                // after registering is missed.
                wiFiInterface.WiFiRadioStateChanged += (sender, isWiFiOn) => Console.WriteLine($"WiFiRadioStateChanged = {isWiFiOn}");
                wiFiInterface.RegisterNotification();
                Console.WriteLine("RegisterNotification done");
                wiFiInterface.DeregisterNotification();
                Console.WriteLine("DeregisterNotification done");
                wiFiInterface.Dispose();
            }

            return 0;
        }
    }
}
