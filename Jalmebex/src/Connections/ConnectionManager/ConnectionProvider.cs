/*
 * Builds one connection manager per requested type, plus the Bluetooth adapter listener when BLE
 * is asked for. Start subscribes to each listener and manager and then starts it; Dispose
 * unsubscribes and stops or disposes them. Requests are routed to the first manager that knows the
 * id, and status events are passed on to subscribers of the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmebex.Connections.Connection;
using Jalmebex.Connections.InterfaceListener;

namespace Jalmebex.Connections.ConnectionManager
{
    /// <summary>
    /// One connection manager per requested type (and the Bluetooth adapter's listener for BLE).
    /// Requests go to the manager that has the id; the managers' and listeners' events are passed
    /// on, an interface event with its listener as the sender.
    /// </summary>
    public class ConnectionProvider : IConnectionProvider, IDisposable
    {
        /// <summary>
        /// The USB manager, when present, comes first, so it is asked first for an id.
        /// </summary>
        private readonly List<IConnectionManager> _managers = new List<IConnectionManager>();
        private readonly List<IInterfaceListener> _listeners = new List<IInterfaceListener>();

        public ConnectionProvider(ConnectionType[] types)
        {
            if (types.Contains(ConnectionType.USB))
                _managers.Add(new UsbConnectionManager());
            if (types.Contains(ConnectionType.BLE))
            {
                _managers.Add(new BleConnectionManager());
                _listeners.Add(new BluetoothAdapterListener());
            }
        }

        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;
        public event EventHandler<InterfaceStatusChangedEventArgs> InterfaceStatusChanged;

        public void Start()
        {
            // Listeners are started before managers, and each handler is attached before its Start
            // so early events are not missed.
            foreach (var listener in _listeners)
            {
                listener.InterfaceStatusChanged += OnInterfaceStatusChanged;
                listener.Start();
            }
            foreach (var manager in _managers)
            {
                manager.ConnectionStatusChanged += OnConnectionStatusChanged;
                manager.Start();
            }
        }

        public ConnectionError Request(ConnectionRequestCode request, string id, object data = null)
        {
            // A null id or one unknown to every manager gives ERROR_ID_NOT_EXIST.
            var manager = _managers.FirstOrDefault(m => m.HasConnection(id));
            return manager == null ? ConnectionError.ERROR_ID_NOT_EXIST : manager.Request(request, id, data);
        }

        public void Dispose()
        {
            foreach (var listener in _listeners)
            {
                listener.InterfaceStatusChanged -= OnInterfaceStatusChanged;
                listener.Stop();
            }
            foreach (var manager in _managers)
            {
                manager.ConnectionStatusChanged -= OnConnectionStatusChanged;
                // Disposing a manager also stops it and closes its connections.
                manager.Dispose();
            }
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            // The provider becomes the sender; the manager itself is not passed on.
            ConnectionStatusChanged?.Invoke(this, e);
        }

        private void OnInterfaceStatusChanged(object sender, InterfaceStatusChangedEventArgs e)
        {
            // The listener stays the sender because the event arguments are empty and its state is
            // read from its properties.
            InterfaceStatusChanged?.Invoke(sender, e);
        }
    }
}
