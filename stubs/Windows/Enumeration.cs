// Stand-in for the UWP API (Windows.Devices.Enumeration): watching Bluetooth LE devices and pairing them with a PIN.
using System;
using System.Collections.Generic;
using System.Threading;
using Stubs.Bluetooth;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown = 0, AssociationEndpoint = 5 }

    [Flags]
    public enum DevicePairingKinds : uint { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

    public enum DevicePairingResultStatus
    {
        Paired = 0, NotReadyToPair = 1, AlreadyPaired = 3, AuthenticationFailure = 9, PairingCanceled = 14,
        RequiredHandlerNotRegistered = 16
    }

    public enum DeviceUnpairingResultStatus { Unpaired = 0, AlreadyUnpaired = 1, Failed = 4 }

    public sealed class DeviceInformation
    {
        private readonly Peripheral _peripheral;

        internal DeviceInformation(Peripheral peripheral)
        {
            _peripheral = peripheral;
            Pairing = new DeviceInformationPairing(peripheral);
        }

        public string Id { get { return _peripheral.Id; } }
        public string Name { get { return _peripheral.Name; } }
        public DeviceInformationPairing Pairing { get; private set; }

        /// <summary>The stand-in's properties are read live, so there is nothing to take over.</summary>
        public void Update(DeviceInformationUpdate updateInfo)
        {
        }

        /// <summary>The stand-in knows only Bluetooth LE peripherals, so every filter lists them all.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher();
        }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public sealed class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        /// <summary>
        /// Updated and Removed are never raised in this stub, unlike UWP, which reports changed and
        /// vanished devices through them.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        /// <summary>Reports the peripherals present and then each one added, on a worker thread.</summary>
        public void Start()
        {
            SimulatedBluetooth.PeripheralAdded += OnAdded;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Peripheral[] present;
                lock (SimulatedBluetooth.Peripherals)
                    present = SimulatedBluetooth.Peripherals.ToArray();
                foreach (var peripheral in present)
                    OnAdded(peripheral);
            });
        }

        /// <summary>
        /// Only stops reporting added peripherals. The UWP watcher also passes through Stopping to
        /// Stopped and raises a Stopped event, which this stub lacks.
        /// </summary>
        public void Stop()
        {
            SimulatedBluetooth.PeripheralAdded -= OnAdded;
        }

        private void OnAdded(Peripheral peripheral)
        {
            Added?.Invoke(this, new DeviceInformation(peripheral));
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly Peripheral _peripheral;

        internal DeviceInformationPairing(Peripheral peripheral)
        {
            _peripheral = peripheral;
            Custom = new DeviceInformationCustomPairing(peripheral);
        }

        public bool IsPaired { get { return _peripheral.Paired; } }
        public DeviceInformationCustomPairing Custom { get; private set; }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return new AsyncOperation<DeviceUnpairingResult>(() =>
            {
                var status = _peripheral.Paired ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired;
                _peripheral.Paired = false;
                return new DeviceUnpairingResult { Status = status };
            });
        }
    }

    public sealed class DeviceInformationCustomPairing
    {
        private readonly Peripheral _peripheral;

        internal DeviceInformationCustomPairing(Peripheral peripheral)
        {
            _peripheral = peripheral;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>
        /// Asks the handler for the PIN (the peripheral wants one) and pairs only when it is the
        /// peripheral's; no PIN accepted cancels the pairing.
        /// </summary>
        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            return new AsyncOperation<DevicePairingResult>(() =>
            {
                DevicePairingResultStatus status;
                var handler = PairingRequested;
                if (SimulatedBluetooth.Find(_peripheral.Id) == null)
                    status = DevicePairingResultStatus.NotReadyToPair;
                else if (_peripheral.Paired)
                    status = DevicePairingResultStatus.AlreadyPaired;
                else if (handler == null || (pairingKindsSupported & DevicePairingKinds.ProvidePin) == 0)
                    status = DevicePairingResultStatus.RequiredHandlerNotRegistered;
                else
                {
                    var args = new DevicePairingRequestedEventArgs();
                    handler(this, args);
                    args.WaitForDeferrals();
                    status = args.Pin == null ? DevicePairingResultStatus.PairingCanceled
                        : args.Pin != _peripheral.Pin ? DevicePairingResultStatus.AuthenticationFailure
                        : DevicePairingResultStatus.Paired;
                    _peripheral.Paired |= status == DevicePairingResultStatus.Paired;
                }
                return new DevicePairingResult { Status = status };
            });
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        private int _deferrals;
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(true);

        /// <summary>
        /// Always ProvidePin here, whatever kinds PairAsync allowed, while UWP reports the kind the
        /// device asks for.
        /// </summary>
        public DevicePairingKinds PairingKind { get { return DevicePairingKinds.ProvidePin; } }

        internal string Pin { get; private set; }

        public void Accept(string pin)
        {
            Pin = pin;
        }

        public Deferral GetDeferral()
        {
            lock (_completed)
            {
                _deferrals++;
                _completed.Reset();
            }
            return new Deferral(() =>
            {
                lock (_completed)
                    if (--_deferrals == 0)
                        _completed.Set();
            });
        }

        internal void WaitForDeferrals()
        {
            _completed.Wait();
        }
    }

    public sealed class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceUnpairingResult
    {
        public DeviceUnpairingResultStatus Status { get; internal set; }
    }
}
