/*
 * Finds the Wi-Fi Direct adapter in a snapshot of all network interfaces, taken when
 * GetWiFiDirectInterface creates the object, and reports its MAC address or whether its radio is
 * up. Candidates are matched first by the Wi-Fi Direct virtual adapter description, then by names
 * containing "WiFi" or "Wi-Fi". IsRadioInterface splits each set by asking the native WLAN API for
 * the interface's radio state. Interfaces that answer serve IsWiFiDirectInUse, and those that
 * don't serve GetWiFiDirectMacAddress.
 */
using Quavilor.SecondScreen.Diagnostics;
using Quavilor.SecondScreen.Network.WiFi;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Quavilor.SecondScreen.Network.WiFiDirect
{
    public class WiFiDirectInterface
    {
        #region Private static fields

        private const string WiFiDirectVirtualAdapterDescription = "Microsoft Wi-Fi Direct Virtual Adapter";
        private const string WiFiCxAdapterName = "WiFi";
        private const string WiFiCxAdapterName2 = "Wi-Fi";
        #endregion

        #region Private fields

        /// <summary>
        /// Taken once in the constructor, so adapters added or removed later are seen only by a new
        /// instance.
        /// </summary>
        private NetworkInterface[] allNetworkInterfaces;
        #endregion

        #region Constructor

        /// <summary>
        /// Private, so instances come only from GetWiFiDirectInterface; each construction also logs
        /// every interface.
        /// </summary>
        private WiFiDirectInterface()
        {
            this.allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            WriteLogNetworkInterfaces();
        }
        #endregion

        #region Private methods

        private void WriteLogNetworkInterfaces()
        {
            foreach (var item in this.allNetworkInterfaces)
            {
                // The MAC address passes through Log.MaskString before it is written to the log.
                Log.Write($"Name = {item.Name}, Description = {item.Description}, MAC Address = {Log.MaskString(item.GetPhysicalAddress().ToString())}");
            }
        }
        #endregion

        #region Public static methods

        public static WiFiDirectInterface GetWiFiDirectInterface()
        {
            return new WiFiDirectInterface();
        }

        /// <summary>
        /// Returns null when no non-radio candidate is found; otherwise the physical address bytes
        /// of the chosen adapter.
        /// </summary>
        public byte[] GetWiFiDirectMacAddress()
        {
            NetworkInterface networkInterface = GetWiFiDirectNetworkInterface();
            if (networkInterface == null) return null;

            Log.Write($"Name = {networkInterface.Name}");

            return networkInterface.GetPhysicalAddress()?.GetAddressBytes();
        }

        /// <summary>
        /// Prefers the description-matched radio interface and falls back to the name-matched one;
        /// returns false when neither exists or the found one is not Up.
        /// </summary>
        public bool IsWiFiDirectInUse()
        {
            NetworkInterface networkInterface = GetLegacyWiFiDirectRadioInterface();
            if (networkInterface == null)
            {
                networkInterface = GetWiFiCxWiFiDirectRadioInterface();
            }
            bool isWiFiDirectInUse = networkInterface != null ? networkInterface.OperationalStatus == OperationalStatus.Up : false;
            Log.Write($"isWiFiDirectInUse = {isWiFiDirectInUse.ToString()}");
            return isWiFiDirectInUse;
        }

        private NetworkInterface GetWiFiDirectNetworkInterface()
        {
            NetworkInterface networkInterface;
            networkInterface = GetLegacyWiFiDirectNetworkInterface();
            if (networkInterface != null)
            {
                return networkInterface;
            }
            networkInterface = GetWiFiCxWiFiDirectNetworkInterface();
            return networkInterface;
        }

        private NetworkInterface GetLegacyWiFiDirectNetworkInterface()
        {
            // new Guid(x.Id) requires each Id to be a GUID string, and Guid throws FormatException
            // for any Id that is not.
            var results = this.allNetworkInterfaces.Where(x => x.Description.Contains(WiFiDirectVirtualAdapterDescription) && !this.IsRadioInterface(new Guid(x.Id)));
            if (!results.Any())
            {
                return null;
            }
            // With several matches, the first in description order wins, so "Microsoft Wi-Fi
            // Direct Virtual Adapter" is chosen before the same name ending in " #2".
            results = results.OrderBy(x => x.Description);
            return results.FirstOrDefault();
        }

        private NetworkInterface GetWiFiCxWiFiDirectNetworkInterface()
        {
            // String.Contains is case-sensitive here, so a name such as "wifi" does not match.
            var results = this.allNetworkInterfaces.Where(x => (x.Name.Contains(WiFiCxAdapterName) || x.Name.Contains(WiFiCxAdapterName2)) && !this.IsRadioInterface(new Guid(x.Id)));
            if (!results.Any())
            {
                return null;
            }
            // With several matches, the last in name order wins, so of "Wi-Fi" and "Wi-Fi 2" this
            // returns "Wi-Fi 2".
            results = results.OrderBy(x => x.Name);
            return results.LastOrDefault();
        }

        private NetworkInterface GetLegacyWiFiDirectRadioInterface()
        {
            var results = this.allNetworkInterfaces.Where(x => x.Description.Contains(WiFiDirectVirtualAdapterDescription) && this.IsRadioInterface(new Guid(x.Id)));
            if (!results.Any())
            {
                return null;
            }
            results = results.OrderBy(x => x.Description);
            return results.FirstOrDefault();
        }

        private NetworkInterface GetWiFiCxWiFiDirectRadioInterface()
        {
            var results = this.allNetworkInterfaces.Where(x => (x.Name.Contains(WiFiCxAdapterName) || x.Name.Contains(WiFiCxAdapterName2)) && this.IsRadioInterface(new Guid(x.Id)));
            if (!results.Any())
            {
                return null;
            }
            results = results.OrderBy(x => x.Name);
            return results.LastOrDefault();
        }

        /// <summary>
        /// Opens a WLAN client handle, queries the radio-state opcode for the interface GUID, and
        /// counts a successful query as a radio interface; a failure to open or to query gives
        /// false. The finally block frees the query buffer and closes the handle, so nothing is
        /// held between calls.
        /// </summary>
        private bool IsRadioInterface(Guid interfaceId)
        {
            IntPtr clientHandle = IntPtr.Zero;
            IntPtr wlanInterfaceData = IntPtr.Zero;
            try
            {
                WiFiError wiFiError;
                // Requests version 2.0 of the WLAN API and discards the negotiated version.
                wiFiError = (WiFiError)NativeWiFi.WlanOpenHandle(NativeWiFi.WLAN_API_VERSION_2_0, IntPtr.Zero, out _, out clientHandle);
                if (wiFiError != WiFiError.Success)
                {
                    return false;
                }

                var getResult = (WiFiError)NativeWiFi.WlanQueryInterface(clientHandle, ref interfaceId, NativeWiFi.WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state, IntPtr.Zero, out _, ref wlanInterfaceData, IntPtr.Zero);

                return getResult == WiFiError.Success;
            }
            finally
            {
                if (wlanInterfaceData != IntPtr.Zero)
                {
                    NativeWiFi.WlanFreeMemory(wlanInterfaceData);
                }
                if (clientHandle != IntPtr.Zero)
                {
                    NativeWiFi.WlanCloseHandle(clientHandle, IntPtr.Zero);
                }
            }
        }
        #endregion
    }
}
