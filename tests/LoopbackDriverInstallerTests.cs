/*
 * Checks that both loopback driver calls refuse to launch a devcon.exe that carries no signature.
 * Each test inspects the log lines captured through Trace.
 */
using System.IO;
using Quavilor.SecondScreen.Network.LocalHost;
using Xunit;

namespace Quavilor.SecondScreen.Network.Tests
{
    public class LoopbackDriverInstallerTests
    {
        private static string FolderWithUnsignedDevCon()
        {
            // Each call makes a fresh temporary folder. The devcon.exe written there is plain
            // text, so it can never be signed.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "devcon.exe"), "not a signed program");
            return folder;
        }

        [Fact]
        public void InstallLoopbackDriver_DoesNotRunAnUnsignedDevCon()
        {
            string folder = FolderWithUnsignedDevCon();
            using (TraceCapture capture = new TraceCapture())
            {
                LoopbackDriverInstaller.InstallLoopbackDriver(folder);

                // The folder is still recorded even though the file fails the check.
                Assert.Equal(folder, LoopbackDriverInstaller.DevConFolder);
                Assert.Contains("[LoopbackDriverInstaller.IsTrustedFile] isTrusted = False", capture.Text);
                Assert.DoesNotContain("arguments =", capture.Text);
            }
        }

        [Fact]
        public void RemoveLoopbackDriver_DoesNotRunAnUnsignedDevCon()
        {
            // RemoveLoopbackDriver takes no folder, so an install call sets one first. That call
            // runs outside the capture, so only RemoveLoopbackDriver's lines are checked.
            LoopbackDriverInstaller.InstallLoopbackDriver(FolderWithUnsignedDevCon());
            using (TraceCapture capture = new TraceCapture())
            {
                LoopbackDriverInstaller.RemoveLoopbackDriver();

                Assert.Contains("isTrusted = False", capture.Text);
                Assert.DoesNotContain("arguments =", capture.Text);
            }
        }
    }
}
