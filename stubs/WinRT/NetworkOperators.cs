// Stand-in for the Windows Runtime's Windows.Networking.NetworkOperators tethering (Mobile Hotspot),
// for the net10.0 build. There is no hotspot to run here: its state is the stand-in's, one for the
// process and Off at start, and StartTetheringAsync turns it on as a person would in Windows'
// settings. Only the members that the library calls, and Start for its tests.
using Windows.Foundation;
using Windows.Networking.Connectivity;

namespace Windows.Networking.NetworkOperators
{
    /// <summary>
    /// The state of the Mobile Hotspot.
    /// </summary>
    public enum TetheringOperationalState
    {
        On = 1,
        Off = 2
    }

    /// <summary>
    /// The result of starting or stopping the Mobile Hotspot.
    /// </summary>
    public sealed class NetworkOperatorTetheringOperationResult
    {
        internal NetworkOperatorTetheringOperationResult()
        {
        }
    }

    /// <summary>
    /// Starts, stops and reports the Mobile Hotspot that shares a connection.
    /// </summary>
    public sealed class NetworkOperatorTetheringManager
    {
        private static TetheringOperationalState operationalState = TetheringOperationalState.Off;

        private NetworkOperatorTetheringManager()
        {
        }

        public TetheringOperationalState TetheringOperationalState
        {
            get { return operationalState; }
        }

        public static NetworkOperatorTetheringManager CreateFromConnectionProfile(ConnectionProfile profile)
        {
            return new NetworkOperatorTetheringManager();
        }

        public IAsyncOperation<NetworkOperatorTetheringOperationResult> StartTetheringAsync()
        {
            return SetOperationalState(TetheringOperationalState.On);
        }

        public IAsyncOperation<NetworkOperatorTetheringOperationResult> StopTetheringAsync()
        {
            return SetOperationalState(TetheringOperationalState.Off);
        }

        private static IAsyncOperation<NetworkOperatorTetheringOperationResult> SetOperationalState(TetheringOperationalState state)
        {
            operationalState = state;
            return new AsyncOperation<NetworkOperatorTetheringOperationResult>(new NetworkOperatorTetheringOperationResult());
        }
    }
}
