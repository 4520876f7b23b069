/*
 * Talks to a Bluetooth LE tonometer over GATT. OpenAsync locates the service and its write and
 * notify characteristics and enables notifications, and the notification handler queues each
 * received value. A send writes the request, then drains that queue under a lock until the reply
 * is complete or a wait times out. Close detaches the handler and releases the device, after which
 * sends return empty replies until OpenAsync succeeds again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;

namespace Jalmebex.Connections.Connection
{
    /// <summary>
    /// A Bluetooth LE tonometer's GATT link: a request is written to one characteristic, the reply
    /// frames come back as notifications of another. Sending on a closed link answers no bytes.
    /// </summary>
    public class GattConnectionIO : IConnectionIO
    {
        /// <summary>
        /// The tonometer's GATT ids, assumed: no service or characteristic is given elsewhere.
        /// </summary>
        public static class GattIds
        {
            public static readonly Guid Service = new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
            public static readonly Guid Write = new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
            public static readonly Guid Notify = new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        }

        /// <summary>
        /// Each wait for the next notification gives up after this long, and the reply ends with
        /// what has arrived.
        /// </summary>
        private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

        private readonly object _lock = new object();
        private readonly string _deviceId;
        /// <summary>
        /// Filled by OnValueChanged on the notification thread and drained by the sender; replaced
        /// at each send so frames left from an earlier exchange are dropped.
        /// </summary>
        private BlockingCollection<byte[]> _notifications = new BlockingCollection<byte[]>();
        private BluetoothLEDevice _device;
        private GattDeviceService _service;
        private GattCharacteristic _write;
        private GattCharacteristic _notify;

        public GattConnectionIO(string deviceId)
        {
            _deviceId = deviceId;
        }

        public Action<int> DataWriteCallback { get; set; }
        public Action<int> DataReadCallback { get; set; }

        public uint BufferSize
        {
            get { return 64; }
        }

        /// <summary>
        /// Finds the tonometer's service and switches its notifications on.
        /// </summary>
        public async Task<bool> OpenAsync()
        {
            // _write is set only after every step succeeded, so a non-null value marks an open
            // link and a repeat call does no work.
            if (_write != null)
                return true;
            _device = await BluetoothLEDevice.FromIdAsync(_deviceId);
            if (_device == null)
                return false;
            var services = await _device.GetGattServicesForUuidAsync(GattIds.Service);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
            {
                Close();
                return false;
            }
            _service = services.Services[0];
            var write = await _service.GetCharacteristicsForUuidAsync(GattIds.Write);
            var notify = await _service.GetCharacteristicsForUuidAsync(GattIds.Notify);
            if (write.Status != GattCommunicationStatus.Success || write.Characteristics.Count == 0
                || notify.Status != GattCommunicationStatus.Success || notify.Characteristics.Count == 0)
            {
                Close();
                return false;
            }
            _notify = notify.Characteristics[0];
            // The handler is attached before notifications are enabled; a failed enable is undone
            // by Close, which detaches it again.
            _notify.ValueChanged += OnValueChanged;
            if (await _notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify) != GattCommunicationStatus.Success)
            {
                Close();
                return false;
            }
            _write = write.Characteristics[0];
            return true;
        }

        public void Close()
        {
            lock (_lock)
            {
                if (_notify != null)
                    _notify.ValueChanged -= OnValueChanged;
                _service?.Dispose();
                _device?.Dispose();
                // With _write null, sends return empty replies and OpenAsync connects anew.
                _write = _notify = null;
                _service = null;
                _device = null;
            }
        }

        public byte[] SendDataAndWaitResponse(byte[] buffer)
        {
            return SendDataAndWaitMultipleResponses(buffer);
        }

        /// <summary>
        /// Without an inspector the first notification is the whole reply.
        /// </summary>
        public byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null)
        {
            lock (_lock)
            {
                var reply = new List<byte>();
                var write = _write;
                if (write == null)
                    return reply.ToArray();
                _notifications = new BlockingCollection<byte[]>();
                // The write is awaited synchronously; a failed write returns an empty reply
                // without calling DataWriteCallback.
                if (write.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(buffer)).AsTask().Result != GattCommunicationStatus.Success)
                    return reply.ToArray();
                DataWriteCallback?.Invoke(buffer.Length);
                byte[] frame;
                // Frames are appended until the inspector needs 0 more bytes; for example, an
                // IndexDataLengthInspector that reads a length of 30 when 20 bytes have arrived
                // asks for 10, so the loop waits for another notification, and a timeout returns
                // the shorter reply.
                while (_notifications.TryTake(out frame, ReplyTimeout))
                {
                    reply.AddRange(frame);
                    DataReadCallback?.Invoke(frame.Length);
                    if (readInspector == null || readInspector.GetReadLength(reply.ToArray()) == 0)
                        break;
                }
                return reply.ToArray();
            }
        }

        /// <summary>
        /// Runs outside _lock and adds to whichever queue is current, so a notification arriving
        /// between sends lands in a queue that the next send replaces.
        /// </summary>
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] frame;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out frame);
            _notifications.Add(frame);
        }
    }
}
