/*
 * Wraps the Windows Native Wi-Fi API (Wlanapi.dll) to read and set the software radio state of one
 * Wi-Fi adapter, and to report radio changes as a managed event. A single WiFiInterface is created
 * on first access and opens one WLAN client handle in its constructor. Every other call goes
 * through that handle and returns early once the handle is IntPtr.Zero. The adapter GUID is found
 * by matching the .NET network interface name, then passed to WlanQueryInterface or
 * WlanSetInterface with the radio-state opcode. RegisterNotification seeds the last known state
 * and hooks an ACM callback that re-queries the radio and raises WiFiRadioStateChanged only when
 * the value flips; DeregisterNotification turns the callback off and Dispose closes the handle.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Linq;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Network.WiFi
{
    #region External 

    /// <summary>
    /// Native Wi-Fi API declarations.
    /// </summary>
    internal class NativeWiFi
    {
        #region External 

        /// <summary>
        /// Opens the client handle that every other WLAN call here takes; WlanCloseHandle releases
        /// it in Dispose.
        /// </summary>
        [DllImport("Wlanapi.dll")]
        internal static extern int WlanOpenHandle(
           uint dwClientVersion,
           IntPtr pReserved,
           out int pdwNegotiatedVersion,
           out IntPtr phClientHandle);

        /// <summary>
        /// For wlan_intf_opcode_radio_state, the buffer returned through ppData holds a
        /// WLAN_RADIO_STATE, which IsWiFiOn parses by hand and then frees.
        /// </summary>
        [DllImport("Wlanapi.dll")]
        internal static extern int WlanQueryInterface(
          [In] IntPtr hClientHandle,
          [In] ref Guid pInterfaceGuid,
          WLAN_INTF_OPCODE OpCode,
          IntPtr pReserved, // must be NULL
          out int pdwDataSize,
          ref IntPtr ppData, // needs WlanFreeMemory
          IntPtr pWlanOpcodeValueType);

        /// <summary>
        /// The interface GUID is marshalled as a pointer to a copy of the value, so it is taken by
        /// value here, while WlanQueryInterface uses ref for the same native pointer parameter.
        /// </summary>
        [DllImport("Wlanapi.dll")]
        internal static extern int WlanSetInterface(
        [In] IntPtr hClientHandle,
        [In][MarshalAs(UnmanagedType.LPStruct)] Guid pInterfaceGuid,
        WLAN_INTF_OPCODE OpCode,
        int dwDataSize,
        IntPtr pData,
        IntPtr pReserved);

        /// <summary>
        /// Releases buffers allocated by WlanQueryInterface; memory from Marshal.AllocHGlobal goes
        /// to Marshal.FreeHGlobal instead.
        /// </summary>
        [DllImport("Wlanapi.dll")]
        internal static extern void WlanFreeMemory([In] IntPtr pMemory);

        [DllImport("Wlanapi.dll")]
        internal static extern int WlanCloseHandle(
         [In] IntPtr hClientHandle, IntPtr pReserved);

        /// <summary>
        /// Only WlanQueryInterface results are compared against this Win32 success code; the other
        /// native results are only logged.
        /// </summary>
        internal const int ERROR_SUCCESS = 0;

        /// <summary>
        /// DeregisterNotification registers with this source to stop notification delivery for the
        /// handle.
        /// </summary>
        internal const uint WLAN_NOTIFICATION_SOURCE_NONE = 0;
        /// <summary>
        /// Only auto-configuration module notifications are requested, and the callback drops any
        /// notification from another source.
        /// </summary>
        internal const uint WLAN_NOTIFICATION_SOURCE_ACM = 0x00000008;

        /// <summary>
        /// Client version passed to WlanOpenHandle; the negotiated version it returns is discarded.
        /// </summary>
        internal const int WLAN_API_VERSION_2_0 = 2;

        [DllImport("Wlanapi.dll")]
        public static extern uint WlanRegisterNotification(
            IntPtr hClientHandle,
            uint dwNotifSource,
            [MarshalAs(UnmanagedType.Bool)]bool bIgnoreDuplicate,
            WLAN_NOTIFICATION_CALLBACK funcCallback,
            IntPtr pCallbackContext,
            IntPtr pReserved,
            uint pdwPrevNotifSource /* Reserved */);

        /// <summary>
        /// Receives a pointer to a WLAN_NOTIFICATION_DATA and the context pointer given at
        /// registration, which this class passes as IntPtr.Zero.
        /// </summary>
        public delegate void WLAN_NOTIFICATION_CALLBACK(IntPtr data, IntPtr context);

        /// <summary>
        /// Field order mirrors the native structure, so Marshal.PtrToStructure in the callback
        /// reads source and code at their native offsets; pData is not read here.
        /// </summary>
        internal struct WLAN_NOTIFICATION_DATA
        {
            public uint NotificationSource;
            public uint NotificationCode;
            public System.Guid InterfaceGuid;
            public uint dwDataSize;
            public IntPtr pData;
        }

        internal enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready = 0,
            wlan_interface_state_connected = 1,
            wlan_interface_state_ad_hoc_network_formed = 2,
            wlan_interface_state_disconnecting = 3,
            wlan_interface_state_disconnected = 4,
            wlan_interface_state_associating = 5,
            wlan_interface_state_discovering = 6,
            wlan_interface_state_authenticating = 7
        }

        /// <summary>
        /// Three 4-byte fields, so Marshal.SizeOf gives 12; this size sets the stride in
        /// WLAN_RADIO_STATE and the buffer that TurnOnWiFi hands to WlanSetInterface.
        /// </summary>
        internal struct WLAN_PHY_RADIO_STATE
        {
            public uint dwPhyIndex;
            public DOT11_RADIO_STATE dot11SoftwareRadioState;
            public DOT11_RADIO_STATE dot11HardwareRadioState;
        }

        internal struct WLAN_RADIO_STATE
        {
            public uint dwNumberOfPhys;
            /// <summary>
            /// Because this is a managed array, the structure is filled by the constructor below
            /// instead of by PtrToStructure.
            /// </summary>
            public WLAN_PHY_RADIO_STATE[] PhyRadioState;

            /// <summary>
            /// Reads a native WLAN_RADIO_STATE laid out as a 4-byte count followed by that many
            /// contiguous WLAN_PHY_RADIO_STATE entries; a count of zero yields an empty array.
            /// </summary>
            public WLAN_RADIO_STATE(IntPtr ppData)
            {
                int offset = Marshal.SizeOf(typeof(uint));
                dwNumberOfPhys = (uint)Marshal.ReadInt32(ppData, 0);
                PhyRadioState = new WLAN_PHY_RADIO_STATE[dwNumberOfPhys];
                for (int count = 0; count < dwNumberOfPhys; count++)
                {
                    // Entry addresses are base + 4 + 12 * index; for example, the third phy (count
                    // 2) is read at base + 28.
                    IntPtr ptr = new IntPtr(ppData.ToInt64() + offset + Marshal.SizeOf(typeof(WLAN_PHY_RADIO_STATE)) * count);
                    PhyRadioState[count] = (WLAN_PHY_RADIO_STATE)Marshal.PtrToStructure(ptr, typeof(WLAN_PHY_RADIO_STATE));
                }
            }

        }

        /// <summary>
        /// Wlan Interface Operation Mode
        /// </summary>
        internal enum WLAN_INTF_OPCODE
        {
            /// <summary>
            /// Values count up from zero by position, so wlan_intf_opcode_radio_state is 4 and the
            /// members must stay in native order; inserting or reordering a name shifts every later
            /// value.
            /// </summary>
            wlan_intf_opcode_autoconf_start = 0,
            wlan_intf_opcode_autoconf_enabled,
            wlan_intf_opcode_background_scan_enabled,
            wlan_intf_opcode_media_streaming_mode,
            wlan_intf_opcode_radio_state,
            wlan_intf_opcode_bss_type,
            wlan_intf_opcode_interface_state,
            wlan_intf_opcode_current_connection,
            wlan_intf_opcode_channel_number,
            wlan_intf_opcode_supported_infrastructure_auth_cipher_pairs,
            wlan_intf_opcode_supported_adhoc_auth_cipher_pairs,
            wlan_intf_opcode_supported_country_or_region_string_list,
            wlan_intf_opcode_current_operation_mode,
            wlan_intf_opcode_supported_safe_mode,
            wlan_intf_opcode_certified_safe_mode,
            wlan_intf_opcode_hosted_network_capable,
            wlan_intf_opcode_management_frame_protection_capable,
            wlan_intf_opcode_secondary_sta_interfaces,
            wlan_intf_opcode_secondary_sta_synchronized_connections,
            wlan_intf_opcode_autoconf_end = 0x0fffffff,
            wlan_intf_opcode_msm_start = 0x10000100,
            /// <summary>
            /// Continues implicitly from msm_start, so statistics is 0x10000101 and rssi is
            /// 0x10000102.
            /// </summary>
            wlan_intf_opcode_statistics,
            wlan_intf_opcode_rssi,
            wlan_intf_opcode_msm_end = 0x1fffffff,
            wlan_intf_opcode_security_start = 0x20010000,
            wlan_intf_opcode_security_end = 0x2fffffff,
            wlan_intf_opcode_ihv_start = 0x30000000,
            wlan_intf_opcode_ihv_end = 0x3fffffff
        }

        internal enum WLAN_NOTIFICATION_ACM
        {
            /// <summary>
            /// Also positional: wlan_notification_acm_operational_state_change comes out as 27, the
            /// code the callback compares NotificationCode against.
            /// </summary>
            wlan_notification_acm_start = 0,
            wlan_notification_acm_autoconf_enabled,
            wlan_notification_acm_autoconf_disabled,
            wlan_notification_acm_background_scan_enabled,
            wlan_notification_acm_background_scan_disabled,
            wlan_notification_acm_bss_type_change,
            wlan_notification_acm_power_setting_change,
            wlan_notification_acm_scan_complete,
            wlan_notification_acm_scan_fail,
            wlan_notification_acm_connection_start,
            wlan_notification_acm_connection_complete,
            wlan_notification_acm_connection_attempt_fail,
            wlan_notification_acm_filter_list_change,
            wlan_notification_acm_interface_arrival,
            wlan_notification_acm_interface_removal,
            wlan_notification_acm_profile_change,
            wlan_notification_acm_profile_name_change,
            wlan_notification_acm_profiles_exhausted,
            wlan_notification_acm_network_not_available,
            wlan_notification_acm_network_available,
            wlan_notification_acm_disconnecting,
            wlan_notification_acm_disconnected,
            wlan_notification_acm_adhoc_network_state_change,
            wlan_notification_acm_profile_unblocked,
            wlan_notification_acm_screen_power_change,
            wlan_notification_acm_profile_blocked,
            wlan_notification_acm_scan_list_refresh,
            wlan_notification_acm_operational_state_change,
            wlan_notification_acm_end
        }

        /// radio state flag
        internal enum DOT11_RADIO_STATE
        {
            /// <summary>
            /// Unknown is 0, on is 1 and off is 2, so a zero-initialized WLAN_PHY_RADIO_STATE
            /// reports unknown for both software and hardware state.
            /// </summary>
            dot11_radio_state_unknown,
            dot11_radio_state_on,
            dot11_radio_state_off
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Exposes the native radio calls to the rest of the program through one shared instance
    /// holding the client handle, the cached adapter id and the last seen radio state.
    /// </summary>
    public class WiFiInterface : IDisposable
    {
        #region External 

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even under concurrent first
        /// access, and that first access is what opens the WLAN handle.
        /// </summary>
        private static readonly Lazy<WiFiInterface> current = new Lazy<WiFiInterface>(() => { return new WiFiInterface(); });
        /// <summary>
        /// Singleton instance of the WiFi interface
        /// </summary>
        public static WiFiInterface Current
        {
            get { return current.Value; }
        }

        /// <summary>
        /// Native wlan client handle
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Wifi interface Id
        /// </summary>
        private Guid wiFiInterfaceId = Guid.Empty;

        /// <summary>
        /// Wi-Fi radio state changed event
        /// <para/>Bool : Indicate the current Wi-Fi status.
        /// <para/>True : Wi-Fi is on.
        /// <para/>False : Wi-Fi is off or failed to get Wi-Fi status.
        /// </summary>
        public event EventHandler<bool> WiFiRadioStateChanged;

        /// <summary>
        /// Notification callback
        /// <para/>Managed code should keep a reference to the delegate to prevent it from being garbage collected.
        /// <para/>(https://learn.microsoft.com/en-us/windows/win32/nativewifi/wlan-notification-callback)
        /// </summary>
        private NativeWiFi.WLAN_NOTIFICATION_CALLBACK notificationCallback;

        /// <summary>
        /// Current Wi-Fi state
        /// </summary>
        private bool previousWiFiState;

        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        private WiFiInterface()
        {
            // Open a handle to the WLAN API.
            OpenHandle();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // must close the api otherwise, 
            // cause problem when you register event notification again
            if (handle != IntPtr.Zero)
            {
                // Only the handle is closed; the notification delegate and the cached interface id
                // stay in their fields.
                NativeWiFi.WlanCloseHandle(handle, IntPtr.Zero);
                // Zeroing the handle sends every later call on this instance down its early-return
                // path, since Current keeps returning this same object.
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Open Handle
        /// </summary>
        private void OpenHandle()
        {
            // The result is only logged; the rest of the class treats a handle still at
            // IntPtr.Zero as unavailable.
            int result = NativeWiFi.WlanOpenHandle(NativeWiFi.WLAN_API_VERSION_2_0, IntPtr.Zero, out int negotiatedVersion, out handle);
            Log.Write("WlanOpenHandle = " + result.ToString());
        }

        /// <summary>
        /// IsWiFiOn
        /// </summary>
        /// <returns>Bool</returns>
        public bool IsWiFiOn()
        {
            Log.Write("(+)");

            IntPtr data = IntPtr.Zero;

            try
            {
                // Without a handle the method answers true, as on each failure path below; false
                // comes only from a successful query whose first phy is not software-on.
                if (handle == IntPtr.Zero)
                {
                    return true;
                }

                // Obtain the identifiers for the WLAN interfaces on the local computer.
                if (wiFiInterfaceId == Guid.Empty)
                {
                    // The id is cached in the field after the first successful lookup; an empty
                    // result is looked up again on the next call.
                    wiFiInterfaceId = GetWiFiInterfaceId();
                }

                if (wiFiInterfaceId == Guid.Empty)
                {
                    return true;
                }

                // On success the API allocates the buffer and stores its address in data through
                // the ref parameter; the finally block releases it.
                int result = NativeWiFi.WlanQueryInterface(
                    handle,
                    ref wiFiInterfaceId,
                    NativeWiFi.WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state,
                    IntPtr.Zero,
                    out int pdwDataSize,
                    ref data,
                    IntPtr.Zero);
                Log.Write("WlanQueryInterface = " + result.ToString());

                if (result != NativeWiFi.ERROR_SUCCESS)
                {
                    return true;
                }

                //Succeed
                if (data == IntPtr.Zero)
                {
                    return true;
                }
                else
                {
                    // Only the first phy's software state is consulted; the hardware state and any
                    // further phys do not affect the answer.
                    NativeWiFi.WLAN_RADIO_STATE wlanRadioState = new NativeWiFi.WLAN_RADIO_STATE(data);
                    //software on
                    if (wlanRadioState.PhyRadioState[0].dot11SoftwareRadioState == NativeWiFi.DOT11_RADIO_STATE.dot11_radio_state_on)
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // Runs on the early returns after the query too, so every buffer the API handed
                // back is freed.
                if (data != IntPtr.Zero)
                {
                    NativeWiFi.WlanFreeMemory(data);
                }
            }

            // Reached only when the query succeeded and phy 0 reports its software radio as off or
            // unknown.
            return false;
        }

        /// <summary>
        /// Turn on Wi-Fi(by using Native wifi api)
        /// </summary>
        public void TurnOnWiFi()
        {
            Log.Write("(+)");

            IntPtr radioStatePtr = IntPtr.Zero; // Create a C-style null pointer. 

            try
            {
                // This method returns nothing on any path, so callers learn the outcome only from
                // the log or a later IsWiFiOn.
                if (handle == IntPtr.Zero)
                {
                    return;
                }

                // Obtain the identifiers for the WLAN interfaces on the local computer.
                Guid wiFiInterfaceId = GetWiFiInterfaceId();
                // Looks the adapter up again into a local that hides the cached field, so this
                // call never reuses or fills the cache.
                if (wiFiInterfaceId == Guid.Empty)
                {
                    return;
                }

                // dwPhyIndex stays 0 and the hardware state stays unknown, so the request targets
                // phy 0 and sets only its software radio state.
                NativeWiFi.WLAN_PHY_RADIO_STATE radioState = new NativeWiFi.WLAN_PHY_RADIO_STATE();

                radioState.dot11SoftwareRadioState = NativeWiFi.DOT11_RADIO_STATE.dot11_radio_state_on;

                // Gives 12 bytes, which is both the size allocated and the dwDataSize passed to
                // the native call.
                int radioStateSize = Marshal.SizeOf(radioState);

                // Allocate a fixed block of global memory
                radioStatePtr = Marshal.AllocHGlobal(radioStateSize);
                // Copy from a structure to memory block.
                Marshal.StructureToPtr(radioState, radioStatePtr, false);

                // Set Wi-Fi radio to ON.
                int result = NativeWiFi.WlanSetInterface(
                    handle,
                    wiFiInterfaceId,
                    NativeWiFi.WLAN_INTF_OPCODE.wlan_intf_opcode_radio_state,
                    radioStateSize,
                    radioStatePtr,
                    IntPtr.Zero);
                Log.Write("WlanSetInterface result = " + result.ToString());
            }
            finally
            {
                // The block is released in finally even if StructureToPtr or WlanSetInterface
                // throws.
                if (radioStatePtr != IntPtr.Zero)
                {
                    // Release the allocated memory block.
                    Marshal.FreeHGlobal(radioStatePtr);
                }
            }
        }


        private Guid GetWiFiInterfaceId()
        {
            Log.Write("(+)");

            // Wi-Fi interface
            NetworkInterface firstWifiInterface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Name == "Wi-Fi" || x.Name == "WiFi");
            // When no adapter is named exactly "Wi-Fi" or "WiFi" (string == is case-sensitive),
            // the result is Guid.Empty, which callers treat as no adapter.
            if (firstWifiInterface == null)
            {
                return Guid.Empty;
            }
            Log.Write("Id = " + firstWifiInterface.Id);
            // A value the Guid constructor cannot parse throws FormatException, which IsWiFiOn
            // does not catch because it has only try/finally.
            return new Guid(firstWifiInterface.Id);
        }

        /// <summary>
        /// Register notification
        /// </summary>
        public void RegisterNotification()
        {
            Log.Write("(+)");

            // Without a handle no callback is created, so the event never fires.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Seeds the comparison value, so the first notification raises the event only if the
            // radio differs from its state at registration.
            previousWiFiState = IsWiFiOn();

            //1. Create and save the callback.
            notificationCallback = new NativeWiFi.WLAN_NOTIFICATION_CALLBACK((data, context) =>
            {
                // Copies only the fixed notification header out of native memory.
                NativeWiFi.WLAN_NOTIFICATION_DATA wlanNotification = Marshal.PtrToStructure<NativeWiFi.WLAN_NOTIFICATION_DATA>(data);
                if (wlanNotification.NotificationSource != NativeWiFi.WLAN_NOTIFICATION_SOURCE_ACM)
                {
                    return;
                }

                // The code is cast to the positional enum above; a value outside it logs as its
                // number.
                NativeWiFi.WLAN_NOTIFICATION_ACM acm = (NativeWiFi.WLAN_NOTIFICATION_ACM)wlanNotification.NotificationCode;
                Log.Write("notification = " + acm.ToString());
                // Only operational_state_change leads to a re-query; scan, connection and other
                // ACM codes are logged and dropped.
                if (acm != NativeWiFi.WLAN_NOTIFICATION_ACM.wlan_notification_acm_operational_state_change)
                {
                    return;
                }

                // Re-reads the radio inside the native callback, using the same handle and cached
                // adapter id as the public IsWiFiOn.
                bool currentWiFiState = IsWiFiOn();
                Log.Write($"currentWiFiState = {currentWiFiState}, previousWiFiState = {previousWiFiState}");
                // For example, with true seeded at registration and the radio switched off, the
                // query returns false, the new state is stored and the event fires with false; a
                // later notification that still reads false returns here.
                if (currentWiFiState == previousWiFiState)
                {
                    return;
                }
                previousWiFiState = currentWiFiState;
                // Raised on the thread that invoked the native callback, so handlers run there and
                // not on the thread that registered.
                WiFiRadioStateChanged?.Invoke(this, currentWiFiState);
            });

            //2. Call WlanRegisterNotification.
            uint pdwPrevNotifSource = 0;
            // The lambda already captures this, so the context pointer is IntPtr.Zero.
            uint result = NativeWiFi.WlanRegisterNotification(
                handle,
                NativeWiFi.WLAN_NOTIFICATION_SOURCE_ACM,
                false, // we don't ignore duplicate notification
                notificationCallback,
                IntPtr.Zero,
                IntPtr.Zero,
                pdwPrevNotifSource);
            Log.Write("WlanRegisterNotification = " + result.ToString());
        }

        /// <summary>
        /// Deregister notification.
        /// </summary>
        public void DeregisterNotification()
        {
            Log.Write("(+)");

            // The field is overwritten with a no-op delegate before re-registering, so any late
            // call during the switch does nothing.
            notificationCallback = new NativeWiFi.WLAN_NOTIFICATION_CALLBACK((data, context) =>
            {
                return;
            });

            uint pdwPrevNotifSource = 0;
            // Uses the same call as registration but with WLAN_NOTIFICATION_SOURCE_NONE; the
            // result is only logged.
            uint result = NativeWiFi.WlanRegisterNotification(
                handle,
                NativeWiFi.WLAN_NOTIFICATION_SOURCE_NONE,
                false, // we don't ignore duplicate notification
                notificationCallback,
                IntPtr.Zero,
                IntPtr.Zero,
                pdwPrevNotifSource);
            Log.Write("WlanRegisterNotification = " + result.ToString());
        }
        #endregion
    }
}
