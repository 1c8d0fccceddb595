// Stand-in for the Windows Runtime's Windows.Networking.Connectivity, for the net10.0 build: the
// internet connection profile is read off this machine's interfaces through
// System.Net.NetworkInformation. Only the members that the library calls.
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Windows.Networking.Connectivity
{
    /// <summary>
    /// A network connection of this machine.
    /// </summary>
    public sealed class ConnectionProfile
    {
        internal ConnectionProfile()
        {
        }
    }

    /// <summary>
    /// Information on this machine's network connections.
    /// </summary>
    public static class NetworkInformation
    {
        /// <summary>
        /// Returns the profile of the connection to the internet: there is one when an operational
        /// interface other than loopback has an IPv4 gateway. Null when there is none.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            bool isConnected = NetworkInterface.GetAllNetworkInterfaces().Any(x =>
                x.OperationalStatus == OperationalStatus.Up &&
                x.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                x.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
            return isConnected ? new ConnectionProfile() : null;
        }
    }
}
