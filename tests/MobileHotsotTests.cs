/*
 * Checks that TurnOffMobileHotspot stops a hotspot started elsewhere. The tethering state is held
 * once for the process and starts Off.
 */
using System;
using System.Threading.Tasks;
using Quavilor.SecondScreen.Network.WiFi;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;
using Xunit;

namespace Quavilor.SecondScreen.Network.Tests
{
    public class MobileHotsotTests
    {
        [Fact]
        public async Task TurnOffMobileHotspot_TurnsOffAHotspotThatIsOn()
        {
            // This holds only while no earlier test has left tethering on.
            Assert.False(MobileHotsot.IsMobileHotspotOn());

            // Turned on as a person would in Windows' settings.
            NetworkOperatorTetheringManager manager = NetworkOperatorTetheringManager.CreateFromConnectionProfile(NetworkInformation.GetInternetConnectionProfile());
            await manager.StartTetheringAsync();
            Assert.True(MobileHotsot.IsMobileHotspotOn());

            // The same state the manager changed is read back, so a direct check is possible.
            MobileHotsot.TurnOffMobileHotspot();
            Assert.False(MobileHotsot.IsMobileHotspotOn());
        }
    }
}
