// Stand-in for the Windows Runtime's Windows.Devices.Enumeration device pairing, for the net10.0
// build: there are no devices to pair with here. Any id gives a device that can pair, offers the
// confirm-only ceremony and stays paired for the process. Only the members that the library calls.
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    /// <summary>
    /// The pairing ceremonies.
    /// </summary>
    [Flags]
    public enum DevicePairingKinds : uint
    {
        ConfirmOnly = 1
    }

    /// <summary>
    /// The protection levels of a pairing.
    /// </summary>
    public enum DevicePairingProtectionLevel
    {
        Default = 0
    }

    /// <summary>
    /// The outcomes of a pairing.
    /// </summary>
    public enum DevicePairingResultStatus
    {
        Paired = 0,
        AlreadyPaired = 3,
        RequiredHandlerNotRegistered = 16,
        RejectedByHandler = 17,
        Failed = 19
    }

    /// <summary>
    /// A device.
    /// </summary>
    public sealed class DeviceInformation
    {
        private DeviceInformation(string id)
        {
            Id = id;
            Pairing = new DeviceInformationPairing(this);
        }

        public string Id { get; }

        public DeviceInformationPairing Pairing { get; }

        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            return new AsyncOperation<DeviceInformation>(new DeviceInformation(deviceId));
        }
    }

    /// <summary>
    /// The pairing of a device.
    /// </summary>
    public sealed class DeviceInformationPairing
    {
        /// <summary>
        /// The ids of the devices paired in this process.
        /// </summary>
        internal static readonly HashSet<string> PairedDeviceIds = new HashSet<string>();

        private readonly DeviceInformation device;

        internal DeviceInformationPairing(DeviceInformation device)
        {
            this.device = device;
            Custom = new DeviceInformationCustomPairing(device);
        }

        public bool CanPair
        {
            get { return true; }
        }

        public bool IsPaired
        {
            get { return PairedDeviceIds.Contains(device.Id); }
        }

        public DeviceInformationCustomPairing Custom { get; }
    }

    /// <summary>
    /// A pairing whose ceremony the caller answers through PairingRequested.
    /// </summary>
    public sealed class DeviceInformationCustomPairing
    {
        private readonly DeviceInformation device;

        internal DeviceInformationCustomPairing(DeviceInformation device)
        {
            this.device = device;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            return new AsyncOperation<DevicePairingResult>(new DevicePairingResult(Pair(pairingKindsSupported)));
        }

        private DevicePairingResultStatus Pair(DevicePairingKinds pairingKindsSupported)
        {
            if (device.Pairing.IsPaired)
            {
                return DevicePairingResultStatus.AlreadyPaired;
            }
            if (PairingRequested == null)
            {
                return DevicePairingResultStatus.RequiredHandlerNotRegistered;
            }

            // The device offers the confirm-only ceremony alone, so the handler is asked only when
            // the caller supports it.
            DevicePairingRequestedEventArgs args = new DevicePairingRequestedEventArgs(device, DevicePairingKinds.ConfirmOnly);
            if (pairingKindsSupported.HasFlag(DevicePairingKinds.ConfirmOnly))
            {
                PairingRequested(this, args);
            }
            if (!args.IsAccepted)
            {
                return DevicePairingResultStatus.RejectedByHandler;
            }

            DeviceInformationPairing.PairedDeviceIds.Add(device.Id);
            return DevicePairingResultStatus.Paired;
        }
    }

    /// <summary>
    /// A device's request for a pairing ceremony.
    /// </summary>
    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DeviceInformation deviceInformation, DevicePairingKinds pairingKind)
        {
            DeviceInformation = deviceInformation;
            PairingKind = pairingKind;
        }

        public DeviceInformation DeviceInformation { get; }

        public DevicePairingKinds PairingKind { get; }

        internal bool IsAccepted { get; private set; }

        public void Accept()
        {
            IsAccepted = true;
        }
    }

    /// <summary>
    /// The result of a pairing.
    /// </summary>
    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }
}
