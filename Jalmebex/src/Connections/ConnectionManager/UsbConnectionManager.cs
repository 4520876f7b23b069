/*
 * Polls the system's serial port names on a background thread and keeps a map of USB-like ports,
 * each with its serial connection and flags. New names are reported "in-sight". A connected port
 * that vanishes is kept for ResetWindow and reopened if it returns; otherwise it is removed.
 * Request opens or closes a known port on the caller's thread, while polling changes are reported
 * on the poller thread; both go through Report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Jalmebex.Connections.Connection;

namespace Jalmebex.Connections.ConnectionManager
{
    /// <summary>
    /// Watches the serial ports of USB tonometers. A port that appears is "in-sight" (not yet open),
    /// CONNECT opens it, DISCONNECT closes it. A connected port that goes away and comes back within
    /// ResetWindow is a device reset: it is opened again and reported "resetted".
    /// </summary>
    public class UsbConnectionManager : IConnectionManager
    {
        /// <summary>
        /// The ports that look like USB devices: ttyUSBn and ttyACMn on Linux, COMn on Windows.
        /// </summary>
        private static readonly Regex UsbPortName = new Regex(@"^(/dev/tty(USB|ACM)\d+|COM\d+)$");
        /// <summary>
        /// With 250 ms polls, a reset is seen within about a quarter second of the port returning.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan ResetWindow = TimeSpan.FromSeconds(5);

        /// <summary>
        /// LostAt is when a connected port disappeared; null while it is present or was never
        /// connected.
        /// </summary>
        private class Port
        {
            public ConnectionDescription Description;
            public SerialConnectionIO Connection;
            public Dictionary<string, bool> State;
            public DateTime? LostAt;
        }

        /// <summary>
        /// The poller thread writes the map while Request reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Port> _ports = new ConcurrentDictionary<string, Port>();
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _poller;

        public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;
        public event EventHandler<ManagerStatusChangedEventArgs> ManagerStatusChanged;

        public ManagerStatus Status { get; private set; }

        public ConnectionType InterfaceType
        {
            get { return ConnectionType.USB; }
        }

        public void Start()
        {
            if (_poller != null)
                return;
            // Reset so a restarted poller does not stop after its first pass.
            _stop.Reset();
            _poller = new Thread(Poll) { IsBackground = true, Name = "USB ports" };
            _poller.Start();
            SetStatus(ManagerStatus.STARTED);
        }

        public void Stop()
        {
            if (_poller == null)
                return;
            _stop.Set();
            // Stop called from an event handler on the poller thread skips the join, which would
            // wait on itself.
            if (_poller != Thread.CurrentThread)
                _poller.Join();
            _poller = null;
            SetStatus(ManagerStatus.STOPPED);
        }

        public void Dispose()
        {
            Stop();
            foreach (var port in _ports.Values)
                port.Connection.Close();
            // Ports are closed without reporting "connected" false.
            _ports.Clear();
        }

        public bool HasConnection(string id)
        {
            // A null id answers false rather than reaching the dictionary, which rejects null
            // keys.
            return id != null && _ports.ContainsKey(id);
        }

        public ConnectionError Request(ConnectionRequestCode request, string id, object data)
        {
            Port port;
            if (id == null || !_ports.TryGetValue(id, out port))
                return ConnectionError.ERROR_ID_NOT_EXIST;
            switch (request)
            {
                case ConnectionRequestCode.CONNECT:
                    // A failed open leaves the flags unchanged.
                    if (!port.Connection.Open())
                        return ConnectionError.ERROR_ACTIVATION_FAILED;
                    Report(port, "connected", true);
                    return ConnectionError.NO_ERROR;
                case ConnectionRequestCode.DISCONNECT:
                    // Reports "connected" false even if the port was not open.
                    port.Connection.Close();
                    Report(port, "connected", false);
                    return ConnectionError.NO_ERROR;
                default:
                    return ConnectionError.ERROR_NOT_SUPPORTED;
            }
        }

        private void Poll()
        {
            do
            {
                // Only names matching UsbPortName are tracked; other serial ports never appear.
                var present = new HashSet<string>(SerialPort.GetPortNames().Where(n => UsbPortName.IsMatch(n)));
                foreach (var name in present.Where(n => !_ports.ContainsKey(n)))
                {
                    var port = new Port
                    {
                        Description = new ConnectionDescription(name, name, ConnectionType.USB),
                        Connection = new SerialConnectionIO(name),
                        State = new Dictionary<string, bool> { { "connected", false }, { "paired", true } }
                    };
                    // Only the snapshot set is enumerated here, so adding to the map is fine.
                    _ports[name] = port;
                    Report(port, "in-sight", true);
                }
                // Enumerating a ConcurrentDictionary while removing from it does not throw.
                foreach (var port in _ports.Values)
                {
                    if (present.Contains(port.Description.Id))
                    {
                        // A present port with no loss time needs nothing.
                        if (port.LostAt == null)
                            continue;
                        // A port that returns within the window is reopened: success reports
                        // "resetted" (the flags keep connected true), failure reports "connected"
                        // false.
                        port.LostAt = null;
                        port.Connection.Close();
                        if (port.Connection.Open())
                            Report(port, "resetted", true);
                        else
                            Report(port, "connected", false);
                    }
                    else if (port.State["connected"] && port.LostAt == null)
                        port.LostAt = DateTime.UtcNow;
                    else if (!port.State["connected"] || DateTime.UtcNow - port.LostAt > ResetWindow)
                    {
                        port.Connection.Close();
                        if (port.State["connected"])
                            Report(port, "connected", false);
                        Port gone;
                        // Removed before "in-sight" false is raised, so a handler no longer finds
                        // the id.
                        _ports.TryRemove(port.Description.Id, out gone);
                        Report(port, "in-sight", false);
                    }
                }
            }
            while (!_stop.WaitOne(PollInterval));
        }

        private void Report(Port port, string property, bool value)
        {
            // Only "connected" and "paired" are stored; "in-sight" and "resetted" travel in the
            // event alone.
            if (port.State.ContainsKey(property))
                port.State[property] = value;
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusEventArgs(property, value, port.State, port.Description, port.Connection));
        }

        private void SetStatus(ManagerStatus status)
        {
            Status = status;
            ManagerStatusChanged?.Invoke(this, new ManagerStatusChangedEventArgs(status));
        }
    }
}
