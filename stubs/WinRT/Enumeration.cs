// Stand-in for the Windows Runtime (stubs/): Windows.Devices.Enumeration (DeviceInformation,
// DeviceWatcher, pairing) over the simulated readers of Stubs.Ble.Neighbourhood. Only the members
// src uses.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Stubs.Ble;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown = 0, AssociationEndpoint = 5 }

    public enum DeviceAccessStatus { Unspecified = 0, Allowed = 1 }

    [Flags]
    public enum DevicePairingKinds : uint
    {
        None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8, ProvidePasswordCredential = 16
    }

    public enum DevicePairingProtectionLevel { Default = 0, None = 1 }

    public enum DevicePairingResultStatus { Paired = 0, AlreadyPaired = 3, AuthenticationFailure = 9, Failed = 19 }

    public enum DeviceUnpairingResultStatus { Unpaired = 0, AlreadyUnpaired = 1, Failed = 4 }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(SimReader reader)
        {
            Id = reader.Id;
            Name = reader.Name;
            Pairing = new DeviceInformationPairing(reader.Id);
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }

        // The stand-in's updates carry no properties: nothing to merge.
        public void Update(DeviceInformationUpdate updateInfo) { }

        // A known id gives the reader's information, even out of range; an unknown id throws.
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            SimReader r = Neighbourhood.Find(deviceId);
            if (r == null) throw new ArgumentException("Unknown device id: " + deviceId, nameof(deviceId));
            return AsyncOperation<DeviceInformation>.From(new DeviceInformation(r));
        }

        // The paired query (IsPaired:= …Boolean#True) lists the paired readers; any other query is an
        // inquiry that lists the readers in range and completes after Neighbourhood.InquiryMs.
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // This stub ignores additionalProperties and kind. On Windows, they choose the
            // properties that are fetched and the kind of device object that is listed.
            Neighbourhood.Start();
            bool paired = aqsFilter != null
                && Regex.IsMatch(aqsFilter, @"IsPaired:=\s*(System\.StructuredQueryType\.)?Boolean#True");
            return new DeviceWatcher(paired);
        }
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id) { Id = id; }
        public string Id { get; }
    }

    public sealed class DeviceWatcher
    {
        private readonly bool pairedQuery;
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private int started, stopped;

        internal DeviceWatcher(bool pairedQuery) { this.pairedQuery = pairedQuery; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
#pragma warning disable CS0067 // never raised by the stand-in
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
#pragma warning restore CS0067
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        private bool IsStopped => Volatile.Read(ref stopped) != 0;

        /// <summary>
        /// In this stub, a second Start, or a Start after Stop, does nothing. Windows throws when
        /// the watcher is already started and lets a stopped watcher start again.
        /// </summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref started, 1) != 0 || IsStopped) return;
            List<SimReader> found = Neighbourhood.Snapshot(r => pairedQuery ? r.Paired : r.InRange);
            // The readers are listed once, so a reader that comes into range later is never
            // reported. A Windows watcher keeps raising Added, Updated and Removed after
            // EnumerationCompleted until it is stopped.
            Task.Run(() =>
            {
                foreach (SimReader r in found)
                {
                    if (IsStopped) return;
                    Added?.Invoke(this, new DeviceInformation(r));
                }
                if (!pairedQuery && stopEvent.WaitOne(Neighbourhood.InquiryMs)) return;
                if (!IsStopped) EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            stopEvent.Set();
            Task.Run(() => Stopped?.Invoke(this, null));
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly string id;
        internal DeviceInformationPairing(string id)
        {
            this.id = id;
            Custom = new DeviceInformationCustomPairing(id);
        }

        public bool IsPaired => Neighbourhood.Find(id)?.Paired ?? false;

        public DeviceInformationCustomPairing Custom { get; }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            var status = DeviceUnpairingResultStatus.Failed;
            lock (Neighbourhood.Sync)
            {
                SimReader r = Neighbourhood.Find(id);
                if (r != null)
                {
                    status = r.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
                    r.Paired = false;
                }
            }
            return AsyncOperation<DeviceUnpairingResult>.From(new DeviceUnpairingResult(status));
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly string id;
        internal DeviceInformationCustomPairing(string id) { this.id = id; }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// This stub ignores both arguments and picks ConfirmOnly or ProvidePin from the reader's
        /// pin alone. Windows only offers a kind among those supported.
        /// </summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
            => new AsyncOperation<DevicePairingResult>(Pair());

        // PairingRequested is raised on the calling thread; a taken deferral is awaited.
        private async Task<DevicePairingResult> Pair()
        {
            SimReader r = Neighbourhood.Find(id);
            if (r == null || !r.InRange) return new DevicePairingResult(DevicePairingResultStatus.Failed);
            if (r.Paired) return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
            string pin = r.Pin;
            var args = new DevicePairingRequestedEventArgs(string.IsNullOrEmpty(pin) ? DevicePairingKinds.ConfirmOnly : DevicePairingKinds.ProvidePin);
            PairingRequested?.Invoke(this, args);
            await args.Answered.ConfigureAwait(false);
            bool accepted = args.Accepted && (args.PairingKind == DevicePairingKinds.ConfirmOnly || args.AcceptedPin == pin);
            if (!accepted) return new DevicePairingResult(DevicePairingResultStatus.AuthenticationFailure);
            lock (Neighbourhood.Sync)
            {
                if (!r.InRange) return new DevicePairingResult(DevicePairingResultStatus.Failed);
                r.Paired = true;
            }
            return new DevicePairingResult(DevicePairingResultStatus.Paired);
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        private readonly TaskCompletionSource<bool> deferral = new TaskCompletionSource<bool>();
        private bool deferred;

        internal DevicePairingRequestedEventArgs(DevicePairingKinds kind) { PairingKind = kind; }

        internal bool Accepted;
        internal string AcceptedPin;
        // Completes when the handler has returned without a deferral, or the deferral is completed.
        internal Task Answered => deferred ? deferral.Task : Task.CompletedTask;

        public DevicePairingKinds PairingKind { get; }

        public void Accept() { Accepted = true; }

        public void Accept(string pin)
        {
            Accepted = true;
            AcceptedPin = pin;
        }

        public Deferral GetDeferral()
        {
            deferred = true;
            return new Deferral(() => deferral.TrySetResult(true));
        }
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status) { Status = status; }
        public DevicePairingResultStatus Status { get; }
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) { Status = status; }
        public DeviceUnpairingResultStatus Status { get; }
    }
}
