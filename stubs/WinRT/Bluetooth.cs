// Stand-in for the Windows Runtime (stubs/): Windows.Devices.Bluetooth (BluetoothLEDevice) and
// Windows.Devices.Bluetooth.GenericAttributeProfile (services, characteristics, results) over the
// simulated readers of Stubs.Ble.Neighbourhood. Only the members src uses.
using System;
using System.Collections.Generic;
using Stubs.Ble;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached = 0, Uncached = 1 }

    public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

    public enum BluetoothLEPreferredConnectionParametersRequestStatus { Unspecified = 0, Success = 1 }

    public sealed class BluetoothLEPreferredConnectionParameters
    {
        private BluetoothLEPreferredConnectionParameters() { }
        public static BluetoothLEPreferredConnectionParameters ThroughputOptimized { get; } = new BluetoothLEPreferredConnectionParameters();
    }

    public sealed class BluetoothLEPreferredConnectionParametersRequest
    {
        internal BluetoothLEPreferredConnectionParametersRequest(BluetoothLEPreferredConnectionParametersRequestStatus status) { Status = status; }
        public BluetoothLEPreferredConnectionParametersRequestStatus Status { get; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimReader Reader;
        internal readonly SerialQueue Queue = new SerialQueue();
        internal readonly Dictionary<ushort, GattCharacteristic> Characteristics = new Dictionary<ushort, GattCharacteristic>();
        internal volatile bool Disposed;
        private List<GattDeviceService> services;

        private BluetoothLEDevice(SimReader reader)
        {
            Reader = reader;
            DeviceInformation = new DeviceInformation(reader);
        }

        public string Name => Reader.Name;
        public DeviceInformation DeviceInformation { get; }
        public BluetoothConnectionStatus ConnectionStatus
            => Reader.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        // Caller holds Neighbourhood.Sync.
        internal bool Reachable => !Disposed && Reader.Connected;

        internal void PostConnectionStatusChanged()
            => Queue.Post(() => { if (!Disposed) ConnectionStatusChanged?.Invoke(this, null); });

        // null for an unknown id.
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            BluetoothLEDevice device = null;
            lock (Neighbourhood.Sync)
            {
                SimReader r = Neighbourhood.Find(deviceId);
                if (r != null)
                {
                    device = new BluetoothLEDevice(r);
                    r.Devices.Add(device);
                }
            }
            return AsyncOperation<BluetoothLEDevice>.From(device);
        }

        /// <summary>
        /// This stub ignores the cache mode and builds the service list only once per device, from
        /// SimReader.Layout. On Windows, Uncached asks the device again.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            lock (Neighbourhood.Sync)
            {
                if (!Reachable)
                    return AsyncOperation<GattDeviceServicesResult>.From(
                        new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
                if (services == null)
                {
                    services = new List<GattDeviceService>();
                    foreach (ushort[] layout in SimReader.Layout)
                    {
                        var chars = new List<GattCharacteristic>();
                        for (int i = 1; i < layout.Length; i++)
                        {
                            var c = new GattCharacteristic(this, layout[i]);
                            Characteristics[layout[i]] = c;
                            chars.Add(c);
                        }
                        services.Add(new GattDeviceService(this, layout[0], chars));
                    }
                }
                return AsyncOperation<GattDeviceServicesResult>.From(
                    new GattDeviceServicesResult(GattCommunicationStatus.Success, services.AsReadOnly()));
            }
        }

        /// <summary>
        /// This stub always answers Success, whatever the parameters are. Windows can report
        /// another status, for example when the device is not available.
        /// </summary>
        public BluetoothLEPreferredConnectionParametersRequest RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters preferredConnectionParameters)
            => new BluetoothLEPreferredConnectionParametersRequest(BluetoothLEPreferredConnectionParametersRequestStatus.Success);

        // After Dispose: no more notifications or events, and GATT calls answer Unreachable.
        public void Dispose()
        {
            lock (Neighbourhood.Sync)
            {
                Disposed = true;
                Reader.Devices.Remove(this);
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2 }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32
    }

    public enum GattWriteOption { WriteWithResponse = 0, WriteWithoutResponse = 1 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }
        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }
        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; }
        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;
        private readonly IReadOnlyList<GattCharacteristic> characteristics;

        internal GattDeviceService(BluetoothLEDevice device, ushort shortId, List<GattCharacteristic> characteristics)
        {
            this.device = device;
            this.characteristics = characteristics.AsReadOnly();
            Uuid = SimReader.Uuid(shortId);
        }

        public Guid Uuid { get; }

        /// <summary>
        /// This stub always answers Allowed. On Windows, the user or the system can deny access.
        /// </summary>
        public IAsyncOperation<DeviceAccessStatus> RequestAccessAsync()
            => AsyncOperation<DeviceAccessStatus>.From(DeviceAccessStatus.Allowed);

        /// <summary>
        /// This stub ignores the cache mode here too and returns the same list on every call while
        /// the device is reachable.
        /// </summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            lock (Neighbourhood.Sync)
            {
                return AsyncOperation<GattCharacteristicsResult>.From(device.Reachable
                    ? new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics)
                    : new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
            }
        }

        // The service holds nothing of its own: the device's Dispose ends the session.
        public void Dispose() { }
    }

    public sealed class GattCharacteristic
    {
        internal readonly BluetoothLEDevice Device;
        internal readonly ushort ShortId;
        internal bool Subscribed;

        internal GattCharacteristic(BluetoothLEDevice device, ushort shortId)
        {
            Device = device;
            ShortId = shortId;
            Uuid = SimReader.Uuid(shortId);
            CharacteristicProperties = SimReader.PropertiesOf(shortId);
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal void Raise(byte[] value) => ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));

        private bool Has(GattCharacteristicProperties p) => (CharacteristicProperties & p) != 0;

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            GattReadResult result;
            lock (Neighbourhood.Sync)
            {
                if (!Device.Reachable)
                    result = new GattReadResult(GattCommunicationStatus.Unreachable, null);
                else if (!Has(GattCharacteristicProperties.Read))
                    result = new GattReadResult(GattCommunicationStatus.ProtocolError, null);
                else
                    result = new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(Device.Reader.Read(ShortId)));
            }
            return AsyncOperation<GattReadResult>.From(result);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
            => WriteValueAsync(value, Has(GattCharacteristicProperties.Write) ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse);

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            byte[] bytes = ByteBuffer.Of(value) ?? throw new ArgumentNullException(nameof(value));
            GattCommunicationStatus status;
            lock (Neighbourhood.Sync)
            {
                var needed = writeOption == GattWriteOption.WriteWithResponse ? GattCharacteristicProperties.Write : GattCharacteristicProperties.WriteWithoutResponse;
                if (!Device.Reachable) status = GattCommunicationStatus.Unreachable;
                else if (!Has(needed)) status = GattCommunicationStatus.ProtocolError;
                else status = Device.Reader.Write(ShortId, bytes, writeOption);
            }
            return AsyncOperation<GattCommunicationStatus>.From(status);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            var v = clientCharacteristicConfigurationDescriptorValue;
            GattCommunicationStatus status;
            lock (Neighbourhood.Sync)
            {
                if (!Device.Reachable) status = GattCommunicationStatus.Unreachable;
                else if ((v == GattClientCharacteristicConfigurationDescriptorValue.Notify && !Has(GattCharacteristicProperties.Notify))
                      || (v == GattClientCharacteristicConfigurationDescriptorValue.Indicate && !Has(GattCharacteristicProperties.Indicate)))
                    status = GattCommunicationStatus.ProtocolError;
                else
                {
                    Subscribed = v != GattClientCharacteristicConfigurationDescriptorValue.None;
                    status = GattCommunicationStatus.Success;
                }
            }
            return AsyncOperation<GattCommunicationStatus>.From(status);
        }
    }
}
