/*
 * Drives ConnectionProvider against simulated tonometers and reads what it reports. Event handlers
 * push every ConnectionStatusChanged argument and every InterfaceStatusChanged sender into
 * blocking queues. Next drains the status queue for one property and device. Each test starts the
 * provider with one connection type and issues requests through Request. It then builds a
 * TonometerController on the connection carried by an event. Dispose tears down the provider and
 * any simulator process, and turns the simulated radio back on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Connections.ConnectionManager;
using Jalmebex.Connections.InterfaceListener;
using Jalmebex.Domain;
using Jalmebex.Tonometer;
using Stubs.Bluetooth;
using Stubs.Tonometer;
using Xunit;

namespace Jalmebex.Tests.Connections
{
    /// <summary>
    /// Tonometers reached through ConnectionProvider as the program's device list does: USB over a
    /// pty that SimulatedTonometer.exe serves (needs socat and LD_PRELOAD=libptyserial.so), BLE
    /// through the UWP stand-in.
    /// </summary>
    public class ConnectionProviderTests : IDisposable
    {
        /// <summary>
        /// Path of the serial link the simulator is told to create; USB events carry this path as
        /// the device id.
        /// </summary>
        private const string Link = "/dev/ttyUSB7";
        /// <summary>
        /// Upper bound on each wait for an event, a PIN hand-off or the pairing task.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Filled from the provider's events and consumed in order by Next, so any event Next skips
        /// is lost to later calls.
        /// </summary>
        private readonly BlockingCollection<ConnectionStatusEventArgs> _events = new BlockingCollection<ConnectionStatusEventArgs>();
        /// <summary>
        /// Holds the sender of each InterfaceStatusChanged event; the adapter test casts it to
        /// IInterfaceListener.
        /// </summary>
        private readonly BlockingCollection<object> _interfaceSenders = new BlockingCollection<object>();
        private ConnectionProvider _provider;
        private Process _simulator;

        private static TonometerData Data()
        {
            // Two readings a day apart, 15.5 then 17, served by the BLE peripheral; reading them
            // back returns 17 first.
            return new TonometerData
            {
                Serial = "1234DB567", Firmware = "0123", Model = "TA023",
                Readings = new[] { 15.5, 17 }.Select((iop, i) => new Reading
                    { Time = new DateTimeOffset(2024, 5, 1 + i, 10, 0, 0, TimeSpan.Zero), Iop = iop, StdL = 1, Intermediate = new double[] { 1, 2, 3, 4, 5, 6 } }).ToList()
            };
        }

        private void Start(ConnectionType type)
        {
            _provider = new ConnectionProvider(new[] { type });
            _provider.ConnectionStatusChanged += (s, e) => _events.Add(e);
            _provider.InterfaceStatusChanged += (s, e) => _interfaceSenders.Add(s);
            // The handlers are attached before Start, so no event raised during Start is missed.
            _provider.Start();
        }

        /// <summary>The next event of the property for the device (others are skipped).</summary>
        private ConnectionStatusEventArgs Next(string property, string id)
        {
            ConnectionStatusEventArgs e;
            // Each TryTake waits up to Timeout afresh, so unrelated events keep extending the
            // total wait.
            while (_events.TryTake(out e, Timeout))
                if (e.Property == property && e.Description.Id == id)
                    return e;
            // Raised once the queue has stayed empty for a whole Timeout.
            throw new TimeoutException("no \"" + property + "\" for " + id);
        }

        public void Dispose()
        {
            // The provider is still null if a test failed before Start.
            _provider?.Dispose();
            if (_simulator != null && !_simulator.HasExited)
                _simulator.Kill();
            // The radio switch is called on SimulatedBluetooth itself, so it is turned back on
            // whatever the test left it at.
            SimulatedBluetooth.SwitchRadio(true);
        }

        [Fact]
        public void UsbTonometerIsReadAndReportedResettedAfterAReset()
        {
            var data = Path.GetTempFileName();
            // The simulator's data file holds a serial, a firmware and two readings.
            File.WriteAllLines(data, new[] { "serial 1234DB567", "firmware 0123", "reading 2024-05-01T10:00:00 R 15.5 1 H", "reading 2024-05-02T10:00:00 L 17 2 V" });
            if (File.Exists(Link))
                File.Delete(Link);
            // Runs SimulatedTonometer.exe under mono with the link path and the data file; its
            // standard error is redirected.
            _simulator = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --link {1} \"{2}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimulatedTonometer.exe"), Link, data)) { UseShellExecute = false, RedirectStandardError = true });
            Start(ConnectionType.USB);

            // The device shows up before it is connected.
            var seen = Next("in-sight", Link);
            Assert.True(seen.Value);
            Assert.False(seen.State["connected"]);
            // A path no device reported is refused with ERROR_ID_NOT_EXIST.
            Assert.Equal(ConnectionError.ERROR_ID_NOT_EXIST, _provider.Request(ConnectionRequestCode.CONNECT, "/dev/ttyUSB99"));
            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.CONNECT, Link));
            Assert.True(Next("connected", Link).State["connected"]);

            // The controller uses the Connection carried by the in-sight event and speaks
            // specification 1 to the USB device.
            var controller = new TonometerController(seen.Connection, ConnectionType.USB);
            Assert.True(controller.TryInitialize(new TonometerControllerFactory(), Specification.S1));
            Assert.Equal(2, controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1).Data.Count);

            // A reset raises a "resetted" event, and the same controller can still read device
            // info afterwards.
            controller.ResetDevice();
            Assert.True(Next("resetted", Link).Value);
            Assert.Equal(DeviceType.JalmebexPro, controller.GetDeviceInfo().Data["model"]);

            // Disconnecting reports connected false; the device stays in sight until the simulator
            // process is killed.
            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.DISCONNECT, Link));
            Assert.False(Next("connected", Link).Value);
            _simulator.Kill();
            Assert.False(Next("in-sight", Link).Value);
            File.Delete(data);
        }

        private string AddBleTonometer()
        {
            // A fresh GUID on each call gives every test's peripheral its own id.
            var id = "BluetoothLE#" + Guid.NewGuid();
            // The peripheral accepts the PIN "123456" and answers through a Spec2Simulator over
            // Data().
            SimulatedBluetooth.AddPeripheral("JalmeBex TA023", id, "123456", new Spec2Simulator(Data()).Answer);
            Start(ConnectionType.BLE);
            // The peripheral is added before Start so that it is reported, and it first appears
            // unpaired.
            Assert.False(Next("in-sight", id).State["paired"]);
            return id;
        }

        /// <summary>
        /// PINs typed in turn ("retry" presses "try again"): a refused PIN may be followed by
        /// another; an empty one gives up.
        /// </summary>
        [Theory]
        [InlineData("123456", ConnectionError.NO_ERROR)]
        [InlineData("", ConnectionError.ERROR_OPERATION_CANCELLED)]
        [InlineData("111111|", ConnectionError.ERROR_PAIRING_FAILED)]
        [InlineData("111111|retry|123456", ConnectionError.NO_ERROR)]
        public void BleTonometerPairsOnlyWithItsPin(string typed, ConnectionError expected)
        {
            var id = AddBleTonometer();
            var pins = new PinProvider();
            // PAIR_BLE blocks while it waits for PINs, so it runs on its own task while the loop
            // below supplies them.
            var pairing = Task.Run(() => _provider.Request(ConnectionRequestCode.PAIR_BLE, id, pins));
            // "111111|" splits into "111111" and "". A refused PIN followed by an empty one
            // without "retry" ends in ERROR_PAIRING_FAILED, while an empty first PIN cancels.
            foreach (var pin in typed.Split('|'))
                if (pin == "retry")
                    pins.RetryHandler.Set();
                else
                    Assert.True(SpinWait.SpinUntil(() => pins.TrySetPIN(pin), Timeout));
            Assert.True(pairing.Wait(Timeout));
            Assert.Equal(expected, pairing.Result);
            if (expected == ConnectionError.NO_ERROR)
                Assert.True(Next("paired", id).State["paired"]);
            // Only a paired tonometer can be connected; otherwise CONNECT reports
            // ERROR_ACTIVATION_FAILED.
            Assert.Equal(expected == ConnectionError.NO_ERROR ? ConnectionError.NO_ERROR : ConnectionError.ERROR_ACTIVATION_FAILED,
                _provider.Request(ConnectionRequestCode.CONNECT, id));
        }

        [Fact]
        public void PairedBleTonometerIsReadThenUnpaired()
        {
            var id = AddBleTonometer();
            var pins = new PinProvider();
            // The PIN is set before the request, so pairing can run on this thread.
            pins.TrySetPIN("123456");
            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.PAIR_BLE, id, pins));
            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.CONNECT, id));
            var connected = Next("connected", id);

            var controller = new TonometerController(connected.Connection, ConnectionType.BLE);
            Assert.True(controller.TryInitialize(new TonometerControllerFactory(), Specification.S2));
            Assert.Equal(DeviceType.TA023, controller.GetDeviceInfo().Data["model"]);
            // Readings come newest first: 17 before 15.5.
            Assert.Equal(new[] { 17f, 15.5f }, controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1).Data.Select(m => m.Pressure));

            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.UNPAIR_BLE, id));
            Assert.False(Next("paired", id).State["paired"]);
            // The State of the earlier connected event reads false after unpairing, so it follows
            // the device rather than keeping its value from the time of the event.
            Assert.False(connected.State["connected"]);
            Assert.Equal(ConnectionError.ERROR_ACTIVATION_FAILED, _provider.Request(ConnectionRequestCode.CONNECT, id));
        }

        [Fact]
        public void AdapterSwitchedOffReachesInterfaceStatusChanged()
        {
            Start(ConnectionType.BLE);
            object sender;
            // Starting the BLE provider reports the adapter once.
            Assert.True(_interfaceSenders.TryTake(out sender, Timeout));
            var adapter = (IInterfaceListener)sender;
            Assert.True(adapter.InterfaceEnabled);
            Assert.Equal("00:17:E9:A1:B2:C3", adapter.InterfaceMac);

            // Switching the radio off raises a second event from the same listener, which then
            // reports disabled but still present.
            SimulatedBluetooth.SwitchRadio(false);
            Assert.True(_interfaceSenders.TryTake(out sender, Timeout));
            Assert.Same(adapter, sender);
            Assert.Equal(ConnectionType.BLE, adapter.InterfaceType);
            Assert.False(adapter.InterfaceEnabled);
            Assert.True(adapter.InterfaceExists);
        }
    }
}
