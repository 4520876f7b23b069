/*
 * Tracks Bluetooth LE endpoints reported by a DeviceWatcher in a map keyed by device id, each
 * entry holding its DeviceInformation, GATT link and flags. Request finds the entry and pairs,
 * unpairs, opens or closes it, blocking on the async Windows calls through Result. Every change
 * goes through Report, which updates the entry's flags and raises ConnectionStatusChanged. Devices
 * appear only after Start; Dispose stops the watcher and closes every link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalmebex.Connections.Connection;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Jalmebex.Connections.ConnectionManager
{
    /// <summary>
    /// Watches Bluetooth LE tonometers. A device found is "in-sight" with its GATT link; PAIR_BLE
    /// pairs it with the PIN its PinProvider gets from the user, CONNECT opens the link,
    /// DISCONNECT closes it and UNPAIR_BLE unpairs it.
    /// </summary>
    public class BleConnectionManager : IConnectionManager
    {
        /// <summary>
        /// Bluetooth LE association endpoints, paired or not.
        /// </summary>
        private const string BleDevices = "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"";
        /// <summary>
        /// Each wait for a PIN or for a retry request lasts at most this long.
        /// </summary>
        private static readonly TimeSpan PinTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// State holds only "connected" and "paired"; it is the dictionary handed out with every
        /// event.
        /// </summary>
        private class Device
        {
            public DeviceInformation Information;
            public ConnectionDescription Description;
            public GattConnectionIO Connection;
            public Dictionary<string, bool> State;
        }

        /// <summary>
        /// Watcher callbacks run on other threads while Request reads the map.
        /// </summary>
        private readonly ConcurrentDictionary<string, Device> _devices = new ConcurrentDictionary<string, Device>();
        private DeviceWatcher _watcher;

        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;
        public event EventHandler<ManagerStatusChangedEventArgs> ManagerStatusChanged;

        public ManagerStatus Status { get; private set; }

        public ConnectionType InterfaceType
        {
            get { return ConnectionType.BLE; }
        }

        public void Start()
        {
            // A second Start is ignored.
            if (_watcher != null)
                return;
            _watcher = DeviceInformation.CreateWatcher(BleDevices, new[] { "System.Devices.Aep.IsPaired" },
                DeviceInformationKind.AssociationEndpoint);
            _watcher.Added += OnAdded;
            _watcher.Updated += OnUpdated;
            _watcher.Removed += OnRemoved;
            _watcher.Start();
            SetStatus(ManagerStatus.STARTED);
        }

        public void Stop()
        {
            if (_watcher == null)
                return;
            _watcher.Stop();
            _watcher.Added -= OnAdded;
            _watcher.Updated -= OnUpdated;
            _watcher.Removed -= OnRemoved;
            // Cleared so Start can build a new watcher; devices already found stay in the map.
            _watcher = null;
            SetStatus(ManagerStatus.STOPPED);
        }

        public void Dispose()
        {
            Stop();
            // Links are closed without reporting "connected" false.
            foreach (var device in _devices.Values)
                device.Connection.Close();
            _devices.Clear();
        }

        public bool HasConnection(string id)
        {
            // A null id answers false instead of reaching the dictionary, which rejects null keys.
            return id != null && _devices.ContainsKey(id);
        }

        public ConnectionError Request(ConnectionRequestCode request, string id, object data)
        {
            Device device;
            if (id == null || !_devices.TryGetValue(id, out device))
                return ConnectionError.ERROR_ID_NOT_EXIST;
            switch (request)
            {
                case ConnectionRequestCode.PAIR_BLE:
                    var pins = data as PinProvider;
                    // Blocks the caller until pairing ends, which can take a PinTimeout for each
                    // PIN awaited.
                    return pins == null ? ConnectionError.ERROR_MISSING_NEEDED_DATA_SOURCE : PairAsync(device, pins).Result;
                case ConnectionRequestCode.UNPAIR_BLE:
                    return UnpairAsync(device).Result;
                case ConnectionRequestCode.CONNECT:
                    // A failed open leaves the flags as they were.
                    if (!device.Connection.OpenAsync().Result)
                        return ConnectionError.ERROR_ACTIVATION_FAILED;
                    Report(device, "connected", true);
                    return ConnectionError.NO_ERROR;
                case ConnectionRequestCode.DISCONNECT:
                    // Reports "connected" false even when the link was not open.
                    device.Connection.Close();
                    Report(device, "connected", false);
                    return ConnectionError.NO_ERROR;
                default:
                    return ConnectionError.ERROR_NOT_SUPPORTED;
            }
        }

        /// <summary>
        /// Pairs with the PIN taken from the user. A refused PIN may be tried again while the user
        /// asks to; an empty PIN (or none in time) gives the pairing up.
        /// </summary>
        private async Task<ConnectionError> PairAsync(Device device, PinProvider pins)
        {
            // Custom pairing raises PairingRequested so the PIN comes from the PinProvider.
            var pairing = device.Information.Pairing.Custom;
            bool gaveUp = false;
            TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onRequested = (sender, args) =>
            {
                // The deferral holds the pairing open while TakePIN blocks for the user.
                using (args.GetDeferral())
                {
                    var pin = pins.TakePIN(PinTimeout);
                    // Set again on every request, so a later non-empty PIN clears an earlier
                    // give-up.
                    gaveUp = string.IsNullOrEmpty(pin);
                    if (!gaveUp)
                        args.Accept(pin);
                }
            };
            // Attached per call and removed in finally, so repeated PAIR requests do not stack
            // handlers.
            pairing.PairingRequested += onRequested;
            try
            {
                while (true)
                {
                    // Each turn of the loop is a new pairing attempt with its own PIN request.
                    var result = await pairing.PairAsync(DevicePairingKinds.ProvidePin);
                    switch (result.Status)
                    {
                        case DevicePairingResultStatus.Paired:
                        case DevicePairingResultStatus.AlreadyPaired:
                            Report(device, "paired", true);
                            return ConnectionError.NO_ERROR;
                        case DevicePairingResultStatus.AuthenticationFailure:
                            // A refused PIN is retried only if the user did not give up and asks
                            // again, or gives a new PIN, within PinTimeout.
                            if (gaveUp || !pins.WaitForRetry(PinTimeout))
                                return ConnectionError.ERROR_PAIRING_FAILED;
                            break;
                        default:
                            // An empty or late PIN leaves the request unanswered, and that ending
                            // is reported as cancelled.
                            return gaveUp ? ConnectionError.ERROR_OPERATION_CANCELLED : ConnectionError.ERROR_CRITICAL_PAIRING_FAILED;
                    }
                }
            }
            finally
            {
                pairing.PairingRequested -= onRequested;
            }
        }

        private async Task<ConnectionError> UnpairAsync(Device device)
        {
            // The link is closed before unpairing, and a disconnect is reported only if it was
            // flagged connected.
            device.Connection.Close();
            if (device.State["connected"])
                Report(device, "connected", false);
            var result = await device.Information.Pairing.UnpairAsync();
            // AlreadyUnpaired counts as success.
            if (result.Status != DeviceUnpairingResultStatus.Unpaired && result.Status != DeviceUnpairingResultStatus.AlreadyUnpaired)
                return ConnectionError.ERROR_UNPAIRING_FAILED;
            Report(device, "paired", false);
            return ConnectionError.NO_ERROR;
        }

        private void OnAdded(DeviceWatcher sender, DeviceInformation information)
        {
            // "paired" starts from the system's pairing state and "connected" starts false.
            var device = new Device
            {
                Information = information,
                Description = new ConnectionDescription(information.Id, information.Name, ConnectionType.BLE),
                Connection = new GattConnectionIO(information.Id),
                State = new Dictionary<string, bool> { { "connected", false }, { "paired", information.Pairing.IsPaired } }
            };
            // A duplicate id is ignored, so "in-sight" is reported once per device.
            if (_devices.TryAdd(information.Id, device))
                Report(device, "in-sight", true);
        }

        private void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            Device device;
            if (_devices.TryGetValue(update.Id, out device))
                device.Information.Update(update);
        }

        private void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            Device device;
            // Ids not in the map are ignored.
            if (!_devices.TryRemove(update.Id, out device))
                return;
            device.Connection.Close();
            if (device.State["connected"])
                Report(device, "connected", false);
            Report(device, "in-sight", false);
        }

        private void Report(Device device, string property, bool value)
        {
            // Only the keys State already holds are stored; "in-sight" travels in the event alone.
            if (device.State.ContainsKey(property))
                device.State[property] = value;
            // The event carries the entry's live State dictionary, so a handler holding it sees
            // later changes.
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(property, value, device.State, device.Description, device.Connection));
        }

        private void SetStatus(ManagerStatus status)
        {
            // Status is set before the event, so handlers read the new value.
            Status = status;
            ManagerStatusChanged?.Invoke(this, new ManagerStatusChangedEventArgs(status));
        }
    }
}
