/*
 * Installs or removes the Windows loopback adapter (hardware ID *MSLOOP) by running devcon.exe
 * from a folder the caller supplies. It first checks that the executable's signer certificate hash
 * equals a fixed value and that its Authenticode signature verifies. InstallLoopbackDriver stores
 * the folder in the static DevConFolder, and IsTrustedFile and RunDevCon both build their path
 * from it, so RemoveLoopbackDriver depends on an earlier install call having set it; if it was
 * never set, the path is just "\devcon.exe". Both public methods return silently when the trust
 * check fails. RunDevCon starts the tool, captures its standard output and logs it, and every
 * failure is logged rather than thrown.
 */
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Quavilor.SecondScreen.Network.LocalHost
{
    public class LoopbackDriverInstaller
    {
        #region Private static fields

        /// <summary>
        /// The file name is joined to DevConFolder with a backslash in both IsTrustedFile and
        /// RunDevCon, so the file checked and the file started are found the same way.
        /// </summary>
        private const string DevConFileName = "devcon.exe";
        /// <summary>
        /// Compared with == against X509Certificate.GetCertHashString(), which returns uppercase
        /// hex with no separators, so this value must keep that exact form or every check fails.
        /// </summary>
        private const string CertificateHashString = "534C610466BA5B95873523C4893024B2574DDF9B";

        /// <summary>
        /// Turns off WOW64 file-system redirection for the calling thread, so a 32-bit process
        /// reaches the real system folders; the ref argument receives the state that
        /// Wow64RevertWow64FsRedirection needs to restore it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: Authenticode verification of a file's signature.
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Settings for WinVerifyTrust: no UI, no revocation checks, a file as the subject, and no
        /// state kept between calls, so no closing call is needed afterwards.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        /// <summary>
        /// Copied into unmanaged memory with StructureToPtr, so the field order must match the
        /// native structure; the path is marshalled as a native wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// pFile is the union member that dwUnionChoice selects; cbStruct is filled from
        /// Marshal.SizeOf, so it fits the pointer size of the running process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Returns 0 when the file is trusted under the given action, and any other value is a
        /// failure code; the Guid is passed by pointer through LPStruct.
        /// </summary>
        [DllImport("wintrust.dll")]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        #endregion

        #region Public static properties

        /// <summary>
        /// Static state shared by every caller in the process; only InstallLoopbackDriver assigns
        /// it.
        /// </summary>
        public static string DevConFolder
        {
            get;
            private set;
        }
        #endregion

        #region Public static methods

        public static void InstallLoopbackDriver(string devConFolder)
        {
            Log.Write("(+)");

            // Must be stored before IsTrustedFile runs, because the trust check reads this
            // property to find the file.
            DevConFolder = devConFolder;

            if (!IsTrustedFile())
            {
                // Do not process 'devcon.exe'.
                return;
            }

            // The INF path is built under the Windows folder, for example
            // C:\Windows\INF\Netloop.inf, and *MSLOOP is the hardware ID devcon installs.
            RunDevCon("install " + Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\INF\\Netloop.inf *MSLOOP");

            Log.Write("(-)");
        }

        public static void RemoveLoopbackDriver()
        {
            Log.Write("(+)");

            if (!IsTrustedFile())
            {
                // Do not process 'devcon.exe'.
                return;
            }

            // Uses whichever folder the most recent install call stored.
            RunDevCon("remove *MSLOOP");

            Log.Write("(-)");
        }
        #endregion

        #region Private static methods

        /// <summary>
        /// Returns true only when both the certificate hash matches and WinVerifyTrust succeeds; a
        /// missing file or any other exception yields false.
        /// </summary>
        private static bool IsTrustedFile()
        {
            Log.Write("(+)");

            // Starts false, so every path that skips the assignment below, including the catch,
            // returns false.
            bool isTrusted = false;
            try
            {
                string filePath = DevConFolder + "\\" + DevConFileName;
                Log.Write($"filePath = {filePath}");

                X509Certificate x509 = X509Certificate.CreateFromSignedFile(filePath);
                // The comparison is an exact string match against the signer certificate's hash,
                // and the file's own signature must verify, so a modified file that keeps the
                // signer certificate is refused. An unsigned file throws inside
                // CreateFromSignedFile and ends up returning false.
                if (x509.GetCertHashString() == CertificateHashString && IsSignatureVerified(filePath))
                {
                    isTrusted = true;
                }
            }
            catch(Exception ex)
            {
                Log.Write($"Exception : {ex.Message}");
            }

            Log.Write($"isTrusted = {isTrusted.ToString()}");
            return isTrusted;
        }

        /// <summary>
        /// Verifies the file's Authenticode signature with WinVerifyTrust: the file is unchanged
        /// since it was signed and its signer chains to a trusted root.
        /// </summary>
        private static bool IsSignatureVerified(string filePath)
        {
            // The native WINTRUST_DATA can only point at this structure, so a copy is placed in
            // unmanaged memory and freed in the finally block.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePath,
            };
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            // fDeleteOld is false because the block was just allocated and holds no earlier
            // structure.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                };
                int result = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data);
                Log.Write($"WinVerifyTrust = {result}");
                // Only 0 counts as verified; every other code has already been logged and becomes
                // false.
                return result == 0;
            }
            finally
            {
                // Frees the native copy of the path string that StructureToPtr allocated, before
                // the block that holds the structure is released.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Runs devcon.exe with the given arguments and logs what it prints; the caller learns
        /// nothing about success or failure.
        /// </summary>
        private static void RunDevCon(string arguments)
        {
            Log.Write("(+) " + $"arguments = {arguments}");

            try
            {
                IntPtr ptr = IntPtr.Zero;
                Wow64DisableWow64FsRedirection(ref ptr);

                Process process = new Process();
                // UseShellExecute must be false for RedirectStandardOutput to work; CreateNoWindow
                // keeps the console hidden.
                process.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    FileName = DevConFolder + "\\" + DevConFileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    Verb = "runas",
                };
                process.Start();

                // Output is read to the end before WaitForExit, so the child cannot block on a
                // full output pipe while this thread waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Restores redirection for this thread with the state saved above.
                Wow64RevertWow64FsRedirection(ptr);

                Log.Write($"output = {output}");
            }
            catch (Exception ex)
            {
                Log.Write($"Exception : {ex.Message}");
            }
        }
        #endregion
    }
}
