using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Quavilor.SecondScreen.Network.LocalHost
{
    /// <summary>
    /// Installs or removes the Microsoft loopback adapter by running devcon, but only after its
    /// signing certificate matches a fixed hash.
    /// </summary>
    public class LoopbackDriverInstaller
    {
        #region Private static fields

        private const string DevConFileName = "devcon.exe";
        private const string CertificateHashString = "534C610466BA5B95873523C4893024B2574DDF9B";

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        #endregion

        #region Public static properties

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

            // Set before the signature check, because both the check and RunDevCon build the tool
            // path from this folder. RemoveLoopbackDriver relies on an earlier install having set
            // it.
            DevConFolder = devConFolder;

            if (!IsTrustedFile())
            {
                // Do not process 'devcon.exe'.
                return;
            }

            // Uses the Netloop.inf shipped in the Windows folder with hardware id *MSLOOP, so no
            // driver package has to be bundled.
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

            RunDevCon("remove *MSLOOP");

            Log.Write("(-)");
        }
        #endregion

        #region Private static methods

        private static bool IsTrustedFile()
        {
            Log.Write("(+)");

            bool isTrusted = false;
            try
            {
                string filePath = DevConFolder + "\\" + DevConFileName;
                Log.Write($"filePath = {filePath}");

                X509Certificate x509 = X509Certificate.CreateFromSignedFile(filePath);
                // The comparison is an exact string match against the signer certificate's hash.
                // An unsigned file throws inside CreateFromSignedFile and ends up returning false.
                if (x509.GetCertHashString() == CertificateHashString)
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

        private static void RunDevCon(string arguments)
        {
            Log.Write("(+) " + $"arguments = {arguments}");

            try
            {
                IntPtr ptr = IntPtr.Zero;
                // Turns off WOW64 file-system redirection so a 32-bit process reaches the native
                // system folders that devcon works with. It is reverted after the tool exits.
                Wow64DisableWow64FsRedirection(ref ptr);

                Process process = new Process();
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

                // The output is read to the end before WaitForExit. A full redirected pipe could
                // otherwise block the child process and the wait would never finish.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // This revert is skipped if Start or the read throws, which leaves redirection
                // disabled on this thread.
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
