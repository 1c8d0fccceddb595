using Quavilor.SecondScreen.Diagnostics;
using System;
using Windows.Networking.Connectivity;
using Windows.Networking.NetworkOperators;

namespace Quavilor.SecondScreen.Network.WiFi
{
    /*
     Microsoft 는 Mobile Hotspot 을 Win32 API 에 구현하지 않음.
     WinRT 가이거나, .Net wrapper 사용이 필수임. 
     따라서, 다음의 코드를 .Net → WinRT → Mobile Hotspot → .Net 의 순서로 호출
     (별도의 C++ 코드 및 DLL 을 제작할 필요가 없음) */

    /// <summary>
    /// Handle the Mobile Hotspot options.
    /// <para/>Turn off
    /// </summary>
    public sealed class MobileHotsot
    {
        /// <summary>
        /// Return whether the Mobile Hotspot is on.
        /// </summary>
        /// <returns>Bool</returns>
        public static bool IsMobileHotspotOn()
        {
            // Stays false on any failure path, so a missing profile or a thrown error reads as
            // "hotspot off".
            bool isMobileHotspotOn = false;

            try
            {
                NetworkOperatorTetheringManager manager = GetTetheringManager();
                // No internet connection profile means no tethering manager can be built; treated
                // as off rather than as an error.
                if (manager == null)
                {
                    return false;
                }

                if (manager.TetheringOperationalState == TetheringOperationalState.On)
                {
                    isMobileHotspotOn = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }

            Log.Write("isMobileHotspotOn = " + isMobileHotspotOn.ToString());
            return isMobileHotspotOn;
        }

        /// <summary>
        /// Turn off the Mobile Hotspot.
        /// </summary>
        public static async void TurnOffMobileHotspot()
        {
            try
            {
                // Uses the same internet-profile lookup as IsMobileHotspotOn, so with no internet
                // connection there is nothing to stop and the call returns quietly.
                NetworkOperatorTetheringManager manager = GetTetheringManager();
                if (manager == null)
                {
                    return;
                }

                // Mobile Hotspot is on, turn it off.
                await manager.StopTetheringAsync();
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the machine has no internet connection profile; callers must check for
        /// null before use.
        /// </summary>
        private static NetworkOperatorTetheringManager GetTetheringManager()
        {
            ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            if (connectionProfile == null)
            {
                return null;
            }
            return NetworkOperatorTetheringManager.CreateFromConnectionProfile(connectionProfile);
        }
    }
}
