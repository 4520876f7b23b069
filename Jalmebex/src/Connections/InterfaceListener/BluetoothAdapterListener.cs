using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace Jalmebex.Connections.InterfaceListener
{
    /// <summary>
    /// Watches the Bluetooth adapter: whether there is one, its radio is on, and its address.
    /// Reports once when started and again whenever the radio changes.
    /// </summary>
    public class BluetoothAdapterListener : IInterfaceListener
    {
        private Radio _radio;

        public bool InterfaceExists { get; private set; }
        public string InterfaceMac { get; private set; }
        public bool InterfaceEnabled { get; private set; }

        public event EventHandler<InterfaceStatusChangedEventArgs> InterfaceStatusChanged;

        public ConnectionType InterfaceType
        {
            get { return ConnectionType.BLE; }
        }

        /// <summary>
        /// The adapter is looked up in the background, so a caller on a UI thread never waits.
        /// </summary>
        public void Start()
        {
            Task.Run(StartAsync);
        }

        public void Stop()
        {
            if (_radio != null)
                _radio.StateChanged -= OnRadioStateChanged;
            _radio = null;
        }

        private async Task StartAsync()
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            InterfaceExists = adapter != null;
            if (adapter != null)
            {
                var addressBytes = BitConverter.GetBytes(adapter.BluetoothAddress);
                InterfaceMac = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", addressBytes[5], addressBytes[4], addressBytes[3], addressBytes[2], addressBytes[1], addressBytes[0]);
                _radio = await adapter.GetRadioAsync();
            }
            if (_radio != null)
                _radio.StateChanged += OnRadioStateChanged;
            OnRadioStateChanged(_radio, null);
        }

        private void OnRadioStateChanged(Radio sender, object args)
        {
            InterfaceEnabled = sender != null && sender.State == RadioState.On;
            InterfaceStatusChanged?.Invoke(this, new InterfaceStatusChangedEventArgs());
        }
    }
}
