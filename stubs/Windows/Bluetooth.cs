// Stand-in for the UWP API (Windows.Devices.Bluetooth, .GenericAttributeProfile, Windows.Devices.Radios, Windows.Storage.Streams, Windows.Security.Cryptography): the adapter and GATT members the BLE manager calls.
using System;
using System.Collections.Generic;
using Stubs.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        public ulong BluetoothAddress { get; private set; }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new AsyncOperation<BluetoothAdapter>(() => SimulatedBluetooth.AdapterAddress == null ? null
                : new BluetoothAdapter { BluetoothAddress = SimulatedBluetooth.AdapterAddress.Value });
        }

        public IAsyncOperation<Radio> GetRadioAsync()
        {
            return new AsyncOperation<Radio>(() => Radio.Bluetooth);
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly Peripheral _peripheral;

        private BluetoothLEDevice(Peripheral peripheral)
        {
            _peripheral = peripheral;
        }

        /// <summary>Null when no such peripheral is in reach (or the radio is off).</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<BluetoothLEDevice>(() =>
            {
                var peripheral = SimulatedBluetooth.Find(deviceId);
                return peripheral == null ? null : new BluetoothLEDevice(peripheral);
            });
        }

        /// <summary>A simulated peripheral has every service asked for, but only to the device it is paired with.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return new AsyncOperation<GattDeviceServicesResult>(() =>
            {
                var status = SimulatedBluetooth.Find(_peripheral.Id) == null ? GattCommunicationStatus.Unreachable
                    : _peripheral.Paired ? GattCommunicationStatus.Success : GattCommunicationStatus.AccessDenied;
                var services = new List<GattDeviceService>();
                if (status == GattCommunicationStatus.Success)
                    services.Add(new GattDeviceService(_peripheral));
                return new GattDeviceServicesResult { Status = status, Services = services };
            });
        }

        /// <summary>
        /// Does nothing in this stub, while in UWP disposing the device releases it and can end its
        /// connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2, AccessDenied = 3 }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None = 0, Notify = 1, Indicate = 2 }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly Peripheral _peripheral;
        private readonly List<GattCharacteristic> _characteristics = new List<GattCharacteristic>();

        internal GattDeviceService(Peripheral peripheral)
        {
            _peripheral = peripheral;
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            // The UUID is ignored here: each call gives Success and a new characteristic. UWP
            // gives only the service's characteristics with that UUID, possibly none.
            return new AsyncOperation<GattCharacteristicsResult>(() =>
            {
                var characteristic = new GattCharacteristic(_peripheral);
                lock (_characteristics)
                    _characteristics.Add(characteristic);
                return new GattCharacteristicsResult { Status = GattCommunicationStatus.Success, Characteristics = new[] { characteristic } };
            });
        }

        /// <summary>Closing the service ends the notifications of its characteristics.</summary>
        public void Dispose()
        {
            lock (_peripheral.Subscribers)
                _peripheral.Subscribers.RemoveAll(_characteristics.Contains);
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly Peripheral _peripheral;

        internal GattCharacteristic(Peripheral peripheral)
        {
            _peripheral = peripheral;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new AsyncOperation<GattCommunicationStatus>(() =>
            {
                if (SimulatedBluetooth.Find(_peripheral.Id) == null)
                    return GattCommunicationStatus.Unreachable;
                lock (_peripheral.Subscribers)
                {
                    _peripheral.Subscribers.Remove(this);
                    if (clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None)
                        _peripheral.Subscribers.Add(this);
                }
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>The peripheral answers the written request; each reply frame comes back as a notification.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return new AsyncOperation<GattCommunicationStatus>(() =>
            {
                if (SimulatedBluetooth.Find(_peripheral.Id) == null || !_peripheral.Paired)
                    return GattCommunicationStatus.Unreachable;
                byte[] request;
                Security.Cryptography.CryptographicBuffer.CopyToByteArray(value, out request);
                var replies = _peripheral.Answer(request);
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    GattCharacteristic[] subscribers;
                    lock (_peripheral.Subscribers)
                        subscribers = _peripheral.Subscribers.ToArray();
                    foreach (var reply in replies)
                        foreach (var subscriber in subscribers)
                            subscriber.ValueChanged?.Invoke(subscriber, new GattValueChangedEventArgs
                                { CharacteristicValue = Security.Cryptography.CryptographicBuffer.CreateFromByteArray(reply) });
                });
                return GattCommunicationStatus.Success;
            });
        }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioState { Unknown = 0, On = 1, Off = 2, Disabled = 3 }

    public sealed class Radio
    {
        internal static readonly Radio Bluetooth = new Radio();

        public RadioState State { get; private set; } = RadioState.On;

        public event TypedEventHandler<Radio, object> StateChanged;

        internal void Change(RadioState state)
        {
            State = state;
            StateChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        private sealed class Buffer : IBuffer
        {
            internal byte[] Bytes;
            public uint Capacity { get { return (uint)Bytes.Length; } }
            /// <summary>
            /// Length is not checked against Capacity in this stub, while UWP throws when Length is
            /// set beyond Capacity.
            /// </summary>
            public uint Length { get; set; }
        }

        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new Buffer { Bytes = (byte[])value.Clone(), Length = (uint)value.Length };
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = new byte[buffer.Length];
            // Only buffers made by CreateFromByteArray can be read here, and any other IBuffer
            // throws InvalidCastException. UWP copies from any IBuffer.
            Array.Copy(((Buffer)buffer).Bytes, value, value.Length);
        }
    }
}
