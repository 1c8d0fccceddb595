/*
 * Reads and extends the Windows firewall list of AppContainer SIDs that are exempt from network
 * isolation's loopback block, through Firewallapi.dll. GetNetworkIsolationAppContainerConfig
 * copies the current list of SID_AND_ATTRIBUTES entries out of native memory. IsLoopbackExempted
 * compares each entry's string form with a given SID. SetLoopbackExemption makes the same check
 * and, when the SID is absent, writes back the whole list with the new SID in front.
 * EnumNetworkIsolationApps reads the installed app containers and keeps their native buffer in a
 * field that Dispose hands to NetworkIsolationFreeAppContainers; exceptions throughout are logged
 * and swallowed.
 */
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Network.LocalHost
{
    public class LoopbackExemption : IDisposable
    {
        #region Internal structures

        /// <summary>
        /// Sid is a native pointer to a binary SID, so copying this struct copies only the pointer,
        /// not the SID.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }

        /// <summary>
        /// A count plus a pointer to a native array, embedded inline in
        /// INET_FIREWALL_APP_CONTAINER.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct INET_FIREWALL_AC_BINARIES
        {
            public uint count;
            public IntPtr binaries;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct INET_FIREWALL_AC_CAPABILITIES
        {
            public uint count;
            public IntPtr capabilities;
        }

        /// <summary>
        /// EnumNetworkIsolationApps steps through the native array by Marshal.SizeOf of this type,
        /// so the layout must match the native structure exactly; the string fields become managed
        /// copies when each element is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct INET_FIREWALL_APP_CONTAINER
        {
            internal IntPtr appContainerSid;
            internal IntPtr userSid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string appContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string displayName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string description;
            internal INET_FIREWALL_AC_CAPABILITIES capabilities;
            internal INET_FIREWALL_AC_BINARIES binaries;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string workingDirectory;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string packageFullName;
        }

        public struct LOOPBACK_APP
        {
            public string strSID;
            public uint Attributes;
            public string appContainerName;
            public string appDisplayName;
        }
        #endregion

        #region Internal enums

        /// <summary>
        /// Flag values for NetworkIsolationEnumAppContainers: EnumNetworkIsolationApps tries
        /// NETISO_FLAG_MAX first and NETISO_FLAG_FORCE_COMPUTE_BINARIES as the retry.
        /// </summary>
        enum NETISO_FLAG
        {
            NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x1,
            NETISO_FLAG_MAX = 0x2
        }
        #endregion

        #region DLL imports Firewall API

        /// <summary>
        /// Replaces the whole exemption list with the given array, so the count must equal the
        /// array length and existing entries must be included to keep them.
        /// </summary>
        [DllImport(@"Firewallapi.dll")]
        private static extern uint NetworkIsolationSetAppContainerConfig(UInt32 pdwCntACs, SID_AND_ATTRIBUTES[] appContainerSids);

        /// <summary>
        /// Returns a count and a pointer to a native SID_AND_ATTRIBUTES array; callers treat a 0
        /// return as success.
        /// </summary>
        [DllImport(@"Firewallapi.dll")]
        private static extern uint NetworkIsolationGetAppContainerConfig(out UInt32 pdwCntACs, out IntPtr ppContainerSids);

        [DllImport(@"Firewallapi.dll")]
        private static extern uint NetworkIsolationEnumAppContainers(UInt32 Flags, out UInt32 pdwCntPublicACs, out IntPtr ppACs);

        [DllImport(@"Firewallapi.dll")]
        private static extern void NetworkIsolationFreeAppContainers(IntPtr pACs);

        [DllImport("kernel32.dll")]
        static extern uint GetLastError();

        /// <summary>
        /// Turns a string SID into a newly allocated binary SID, returning false when the string
        /// cannot be parsed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool ConvertStringSidToSid(string strSid, out IntPtr pSid);

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        /// <summary>
        /// The overload both lookups use; it returns the string form of the SID at pSid in strSid.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(IntPtr pSid, out string strSid);
        #endregion

        #region Private fields

        /// <summary>
        /// Start of the native buffer from the last EnumNetworkIsolationApps call, kept so Dispose
        /// can free it; zero until that method runs.
        /// </summary>
        private IntPtr _enumAppsPointer = System.IntPtr.Zero;
        #endregion

        #region Public methods

        /// <summary>
        /// Releases the app-container buffer recorded by EnumNetworkIsolationApps.
        /// </summary>
        public void Dispose()
        {
            NetworkIsolationFreeAppContainers(_enumAppsPointer);
        }

        /// <summary>
        /// Adds sid, in string form, to the exemption list unless it is already present; a null or
        /// empty sid only causes the list to be read.
        /// </summary>
        public void SetLoopbackExemption(string sid)
        {
            // Serializes calls on the same instance, so two read-modify-write passes cannot each
            // write back a list that lacks the other's addition.
            lock (this)
            {
                try
                {
                    Log.Write("In");

                    bool isLoopbackExempted = false;

                    List<SID_AND_ATTRIBUTES> enumAppList = GetNetworkIsolationAppContainerConfig();

                    if (!string.IsNullOrEmpty(sid))
                    {
                        foreach (SID_AND_ATTRIBUTES item in enumAppList)
                        {
                            string strSid = string.Empty;
                            ConvertSidToStringSid(item.Sid, out strSid);

                            // == is an ordinal, case-sensitive match, so the caller's SID must be
                            // written exactly as ConvertSidToStringSid prints it, or it is treated
                            // as missing and added again.
                            if (sid == strSid)
                            {
                                isLoopbackExempted = true;
                                break;
                            }
                        }

                        Log.Write($"isLoopbackExempted = {isLoopbackExempted}");

                        if (!isLoopbackExempted)
                        {
                            // One slot more than the existing list: with 3 exempt SIDs the array
                            // has 4 entries, the new SID at index 0 and the old ones at 1 to 3,
                            // because the set call replaces the whole list.
                            SID_AND_ATTRIBUTES[] LoopbackExemptApp = new SID_AND_ATTRIBUTES[enumAppList.Count + 1];

                            LoopbackExemptApp[0].Attributes = 0;
                            // On failure nothing is written, so the existing exemptions stay as
                            // they were.
                            if (!ConvertStringSidToSid(sid, out LoopbackExemptApp[0].Sid))
                            {
                                Log.Write("ConvertStringSidToSid failed");
                                return;
                            }

                            for (int i = 0; i < enumAppList.Count; i++)
                            {
                                // Existing entries keep their native SID pointers from the list
                                // just read, with Attributes reset to 0.
                                LoopbackExemptApp[i + 1].Attributes = 0;
                                LoopbackExemptApp[i + 1].Sid = enumAppList[i].Sid;
                            }

                            // A result of 0 means success; the value is only logged, and a failure
                            // is not reported to the caller.
                            uint res = NetworkIsolationSetAppContainerConfig((uint)LoopbackExemptApp.Length, LoopbackExemptApp);
                            // The SID from ConvertStringSidToSid is the caller's to free
                            // (LocalFree, which FreeHGlobal calls on Windows).
                            Marshal.FreeHGlobal(LoopbackExemptApp[0].Sid);
                            Log.Write($"Set loopback exemption result = {res.ToString()}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write($"Exception : {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Read-only version of the lookup in SetLoopbackExemption; returns false for a null or
        /// empty sid, when the SID is not listed, or when reading throws.
        /// </summary>
        public bool IsLoopbackExempted(string sid)
        {
            bool isLoopbackExempted = false;
            try
            {
                Log.Write("In");

                List<SID_AND_ATTRIBUTES> enumAppList = GetNetworkIsolationAppContainerConfig();

                if (!string.IsNullOrEmpty(sid))
                {
                    foreach (SID_AND_ATTRIBUTES item in enumAppList)
                    {
                        string strSid = string.Empty;
                        ConvertSidToStringSid(item.Sid, out strSid);

                        if (sid == strSid)
                        {
                            isLoopbackExempted = true;
                            break;
                        }
                    }
                    Log.Write($"isLoopbackExempted = {isLoopbackExempted.ToString()}");
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Exception : {ex.Message}");
            }
            return isLoopbackExempted;
        }
        #endregion

        #region Private methods

        private List<INET_FIREWALL_APP_CONTAINER> EnumNetworkIsolationApps()
        {
            List<INET_FIREWALL_APP_CONTAINER> result = new List<INET_FIREWALL_APP_CONTAINER>();

            IntPtr enumAppsPtr = System.IntPtr.Zero;
            UInt32 enumAppsSize = 0;
            UInt32 hr = 0;
            Int32 sizeOfLoopBackAppClass = 0;
            try
            {
                GCHandle h_enumAppsSize = GCHandle.Alloc(enumAppsSize, GCHandleType.Pinned);
                GCHandle h_enumAppsPtr = GCHandle.Alloc(enumAppsPtr, GCHandleType.Pinned);

                // A nonzero result or a count of zero triggers a second call with
                // NETISO_FLAG_FORCE_COMPUTE_BINARIES, whose results replace the first.
                hr = NetworkIsolationEnumAppContainers((uint)NETISO_FLAG.NETISO_FLAG_MAX, out enumAppsSize, out enumAppsPtr);
                Log.Write($"Installed app count1 = {enumAppsSize.ToString()}, result = {hr.ToString()}");

                if ((hr != 0) || (enumAppsSize == 0))
                {
                    hr = NetworkIsolationEnumAppContainers((uint)NETISO_FLAG.NETISO_FLAG_FORCE_COMPUTE_BINARIES, out enumAppsSize, out enumAppsPtr);
                    Log.Write($"Installed app count2 = {enumAppsSize.ToString()}, result = {hr.ToString()}");
                }

                // Saved before the loop advances enumAppsPtr, so Dispose receives the start of the
                // buffer rather than a pointer past its end.
                _enumAppsPointer = enumAppsPtr;

                sizeOfLoopBackAppClass = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));

                // Elements lie back to back: in a 64-bit process Marshal.SizeOf gives 88 bytes
                // here, so the third element starts 176 bytes after the start.
                for (int index = 0; index < enumAppsSize; index++)
                {
                    INET_FIREWALL_APP_CONTAINER item = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(enumAppsPtr, typeof(INET_FIREWALL_APP_CONTAINER));
                    result.Add(item);
                    enumAppsPtr = new System.IntPtr(enumAppsPtr.ToInt64() + sizeOfLoopBackAppClass);
                }

                if (h_enumAppsSize.IsAllocated)
                    h_enumAppsSize.Free();

                if (h_enumAppsPtr.IsAllocated)
                    h_enumAppsPtr.Free();
            }
            catch (Exception ex)
            {
                Log.Write($"Exception : {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Copies the current exemption list into managed entries; a nonzero result gives an empty
        /// list, and an exception returns whatever was read before it.
        /// </summary>
        private List<SID_AND_ATTRIBUTES> GetNetworkIsolationAppContainerConfig()
        {
            List<SID_AND_ATTRIBUTES> result = new List<SID_AND_ATTRIBUTES>();

            IntPtr ContainerSidsPtr = System.IntPtr.Zero;
            UInt32 ContainerSidsSize = 0;
            UInt32 hr = 0;
            Int32 sizeOfSidAndAttributes = 0;
            try
            {
                GCHandle h_ContainerSidsSize = GCHandle.Alloc(ContainerSidsSize, GCHandleType.Pinned);
                GCHandle h_ContainerSidsPtr = GCHandle.Alloc(ContainerSidsPtr, GCHandleType.Pinned);

                hr = NetworkIsolationGetAppContainerConfig(out ContainerSidsSize, out ContainerSidsPtr);

                sizeOfSidAndAttributes = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));

                Log.Write($"size = {ContainerSidsSize.ToString()}, result = {hr.ToString()}");

                // The count and pointer are used only when the call returned 0.
                if (hr == 0)
                {
                    // Stride is Marshal.SizeOf of SID_AND_ATTRIBUTES, 16 bytes in a 64-bit
                    // process, so entry 2 is read 32 bytes past the start.
                    for (int index = 0; index < ContainerSidsSize; index++)
                    {
                        SID_AND_ATTRIBUTES item = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(ContainerSidsPtr, typeof(SID_AND_ATTRIBUTES));
                        result.Add(item);
                        ContainerSidsPtr = new System.IntPtr(ContainerSidsPtr.ToInt64() + sizeOfSidAndAttributes);
                    }
                }

                if (h_ContainerSidsSize.IsAllocated)
                    h_ContainerSidsSize.Free();

                if (h_ContainerSidsPtr.IsAllocated)
                    h_ContainerSidsPtr.Free();
            }
            catch (Exception ex)
            {
                Log.Write($"Exception : {ex.Message}");
            }

            return result;
        }
        #endregion
    }
}
