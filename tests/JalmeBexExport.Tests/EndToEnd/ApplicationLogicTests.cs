using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jalmebex.AppLogic;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Connections.ConnectionManager;
using Jalmebex.Domain;
using Jalmebex.Extensions;
using Jalmebex.Properties;
using Jalmebex.Stubs;
using Jalmebex.Tonometer;
using Jalmebex.Views;
using JalmeBex.Protobuf.Measurements;
using Stubs.Bluetooth;
using Stubs.Tonometer;
using Xunit;

namespace JalmeBexExport.Tests.EndToEnd
{
    /// <summary>
    /// The cloud stand-in for the whole class, with the device registry setting pointed at it.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        public readonly string Bodies = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _devices = Path.GetTempFileName(), _registry = jalmeBexLink.Default.DeviceRegistryUrl;
        private readonly CloudStub _cloud;

        public CloudFixture()
        {
            File.WriteAllText(_devices, "[{\"serial\":\"1234AB102\",\"clinic\":\"Eye Clinic\",\"loginUrl\":\"https://clinic.example/\",\"firmware\":\"0200\"}," +
                "{\"serial\":\"1234HM201\",\"clinic\":\"Eye Clinic\",\"loginUrl\":\"https://clinic.example/\",\"hide\":true,\"rental\":true,\"rentalEnd\":\"2020-01-02T03:04:05\"}]");
            _cloud = new CloudStub(0, _devices, Bodies);
            _cloud.Start();
            jalmeBexLink.Default.DeviceRegistryUrl = _cloud.RegistryUrl;
        }

        public void Dispose()
        {
            jalmeBexLink.Default.DeviceRegistryUrl = _registry;
            // StopExecuting sends the detach notice without waiting, and Mono's HttpListener ends the
            // process when it is closed while a request is being read.
            ApplicationLogicTests.Until(() => !_cloud.AnyAttached);
            _cloud.Stop();
            File.Delete(_devices);
            Directory.Delete(Bodies, true);
        }
    }

    /// <summary>
    /// Tonometers connected as the device list does (in-sight, CONNECT, TryInitialize) and run
    /// through ApplicationLogic.Start as MainWindow does on TONOMETER_CONNECTED: USB is the simulated
    /// Spec1 tonometer on a pty (socat, LD_PRELOAD=libptyserial.so), BLE the UWP stand-in. The
    /// assembly runs without its own AppDomain (xunit.runner.json), so that Service.GetUpdates finds
    /// an entry assembly as it does in the program.
    /// </summary>
    public sealed class ApplicationLogicTests : IClassFixture<CloudFixture>, IDisposable
    {
        private const string Link = "/dev/ttyUSB8";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly CloudFixture _cloud;
        private readonly bool _localMode = jalmeBexLink.Default.LocalMode;
        private readonly BlockingCollection<ConnectionStatusEventArgs> _events = new BlockingCollection<ConnectionStatusEventArgs>();
        private readonly List<State> _states = new List<State>();
        private readonly List<string> _files = new List<string>();
        private ConnectionProvider _provider;
        private Process _simulator;
        private ApplicationLogic _logic;

        public ApplicationLogicTests(CloudFixture cloud)
        {
            _cloud = cloud;
        }

        public void Dispose()
        {
            _logic?.StopExecuting();
            _provider?.Dispose();
            if (_simulator != null && !_simulator.HasExited)
                _simulator.Kill();
            // socat ends on the closed pipe a little later and removes the link then, which must not
            // be the next test's link.
            Until(() => !File.Exists(Link));
            jalmeBexLink.Default.LocalMode = _localMode;
            _files.ForEach(File.Delete);
        }

        private string TempFile(params string[] lines)
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            _files.Add(file);
            return file;
        }

        private ApplicationLogic Logic(bool localMode)
        {
            jalmeBexLink.Default.LocalMode = localMode;
            _logic = new ApplicationLogic(new StateMachine());
            _logic.StateMachine.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "State")
                    lock (_states) _states.Add(_logic.StateMachine.State);
            };
            return _logic;
        }

        internal static void Until(Func<bool> done)
        {
            Assert.True(SpinWait.SpinUntil(done, Timeout));
        }

        private ConnectionStatusEventArgs Next(string property, string id)
        {
            ConnectionStatusEventArgs e;
            while (_events.TryTake(out e, Timeout))
                if (e.Property == property && e.Description.Id == id)
                    return e;
            throw new TimeoutException("no \"" + property + "\" for " + id);
        }

        /// <summary>
        /// TonometerManagerView.ConnectTonometer: pairing first when a PIN is given, then CONNECT and
        /// the controller made at in-sight initialized with S1 for USB, S2 for BLE.
        /// </summary>
        private TonometerController Connect(ConnectionType type, string id, string pin = null)
        {
            _provider = new ConnectionProvider(new[] { type });
            _provider.ConnectionStatusChanged += (s, e) => _events.Add(e);
            _provider.Start();
            var controller = new TonometerController(Next("in-sight", id).Connection, type);
            if (pin != null)
            {
                var pins = new PinProvider();
                pins.TrySetPIN(pin);
                Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.PAIR_BLE, id, pins));
            }
            Assert.Equal(ConnectionError.NO_ERROR, _provider.Request(ConnectionRequestCode.CONNECT, id));
            Assert.True(controller.TryInitialize(new TonometerControllerFactory(), type == ConnectionType.USB ? Specification.S1 : Specification.S2));
            return controller;
        }

        private TonometerController ConnectUsb(string serial, params string[] readings)
        {
            var data = TempFile(new[] { "serial " + serial, "firmware 0123" }.Concat(readings).ToArray());
            if (File.Exists(Link))
                File.Delete(Link);
            _simulator = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --link {1} \"{2}\"",
                Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "SimulatedTonometer.exe"), Link, data)) { UseShellExecute = false, RedirectStandardError = true });
            return Connect(ConnectionType.USB, Link);
        }

        private TonometerController ConnectHome2(Spec2Simulator tonometer)
        {
            var id = "BluetoothLE#" + Guid.NewGuid();
            SimulatedBluetooth.AddPeripheral("JalmeBex TA023", id, "123456", tonometer.Answer);
            return Connect(ConnectionType.BLE, id, "123456");
        }

        /// <summary>
        /// A Pro (serial letter B) with two readings: local mode only shows them; the cloud gets them
        /// for a registered serial; an unregistered one is not found and nothing is posted.
        /// </summary>
        [Theory]
        [InlineData(true, "1234AB101", State.MeasurementsLoaded)]
        [InlineData(false, "1234AB102", State.TransferredMeasurementsSuccessfully)]
        [InlineData(false, "1234AB103", State.DeviceNotFound)]
        public void UsbReadingsAreLoadedOrPostedForARegisteredSerial(bool localMode, string serial, State end)
        {
            var controller = ConnectUsb(serial, "reading 2024-05-01T10:00:00 R 15.5 1 H", "reading 2024-05-02T11:00:00 L 17 2 V");
            var posted = Directory.GetFiles(_cloud.Bodies).Length;
            var logic = Logic(localMode);

            logic.Start(controller, ConnectionType.USB);

            Until(() => logic.StateMachine.State == end && logic.StateMachine.ActivatedTonometer.Description.AllMeasurements.Count == 2);
            var description = logic.StateMachine.ActivatedTonometer.Description;
            Assert.Equal(new object[] { serial, DeviceType.JalmebexPro, "0123" }, new object[] { description.Serial, description.Model, description.Software });
            Assert.Equal(new[] { "Left 17", "Right 15.5" }, description.AllMeasurements.Select(m => m.Eye + " " + m.Pressure));
            var bodies = Directory.GetFiles(_cloud.Bodies).OrderBy(f => f).ToArray();
            Assert.Equal(posted + (end == State.TransferredMeasurementsSuccessfully ? 1 : 0), bodies.Length);
            if (end != State.TransferredMeasurementsSuccessfully)
                return;
            var container = MeasurementsContainer.Parser.ParseFrom(File.ReadAllBytes(bodies.Last()));
            Assert.Equal(serial, container.DeviceInfo.SerialNum);
            Assert.Equal(new[] { "Left 17", "Right 15.5" }, container.Measurements.Select(m => m.Eye + " " + m.Iop));
            // PostMeasurements marks them posted right after it sets the state.
            Until(() => description.UnPostedMeasurements.Count == 0);
            Until(() => logic.StateMachine.SwUpdates != null);
            Assert.Equal("0200", logic.StateMachine.SwUpdates.JalmebexProUpdate.newVersionNumber);
        }

        /// <summary>
        /// The registry lists hide and an ended rental for this HOME2: both are written to the
        /// device, the readings are hidden, posted and cleared, and the expiry is flagged.
        /// </summary>
        [Fact]
        public void Home2TakesHideAndRentalModeFromTheCloudAndAnEndedRentalIsExpired()
        {
            var data = new TonometerData { Serial = "1234HM201", Firmware = "2.0.1", Model = "TA023" };
            data.Readings.Add(new Reading { Time = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), Iop = 14, StdL = 1, Intermediate = new double[6] });
            var logic = Logic(false);

            logic.Start(ConnectHome2(new Spec2Simulator(data)), ConnectionType.BLE);

            Until(() => logic.StateMachine.RentalPeriodExpired);
            Assert.True(data.Hide);
            Assert.True(data.Rental);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), data.RentalEnd);
            var description = logic.StateMachine.ActivatedTonometer.Description;
            Assert.True(description.HideStatus);
            Assert.Empty(description.DisplayedMeasurements);
            Assert.Equal(State.DeviceMeasurementsHaveSuccessfullyBeenTransmitted, logic.StateMachine.State);
            Assert.Empty(data.Readings);
        }

        /// <summary>
        /// An empty USB device is reset; when it comes back "resetted" the device list reports it
        /// connected again, so MainWindow starts the logic once more, which reads it again.
        /// </summary>
        [Fact]
        public void AnEmptyDeviceIsResetAndReadAgainWhenItComesBack()
        {
            var controller = ConnectUsb("1234AB104");
            var logic = Logic(true);

            logic.Start(controller, ConnectionType.USB);
            Assert.True(Next("resetted", Link).Value);
            lock (_states) Assert.Equal(new[] { State.ReadingMeasurements }, _states.ToArray());
            logic.Start(controller, ConnectionType.USB);

            Until(() => logic.StateMachine.State == State.DeviceEmpty);
            lock (_states) Assert.Equal(new[] { State.ReadingMeasurements, State.ReadingMeasurements, State.DeviceEmpty }, _states.ToArray());
        }

        /// <summary>
        /// The device list reports the device gone right after it came, while the thread pool is
        /// busy: the stop ends the USB run, which starts only after it, instead of waiting on its
        /// polling.
        /// </summary>
        [Fact]
        public void AStopRightAfterTheStartEndsTheRun()
        {
            var controller = ConnectUsb("1234AB105", "reading 2024-05-01T10:00:00 R 15.5 1 H");
            var logic = Logic(true);
            var busy = new ManualResetEventSlim();
            for (var i = 0; i < 64; i++)
                ThreadPool.QueueUserWorkItem(_ => busy.Wait());
            var stop = new Thread(() => { logic.Start(controller, ConnectionType.USB); logic.StopExecuting(); });
            stop.Start();
            Until(() => stop.ThreadState == System.Threading.ThreadState.WaitSleepJoin);
            busy.Set();

            Assert.True(stop.Join(Timeout));
        }

        [Fact]
        public void FirmwareFromAnIntelHexFileIsSentWithProgress()
        {
            var tonometer = new Spec2Simulator(new TonometerData { Serial = "1234HM202", Firmware = "2.0.1", Model = "TA023" });
            var controller = ConnectHome2(tonometer);
            var hex = TempFile(Enumerable.Range(0, 32).Select(r =>
            {
                var record = new[] { 16, r >> 4, r << 4 & 0xF0, 0 }.Concat(Enumerable.Range(r * 16, 16).Select(b => b * 7 & 0xFF)).ToArray();
                return ":" + string.Concat(record.Concat(new[] { -record.Sum() & 0xFF }).Select(b => b.ToString("X2")));
            }).Concat(new[] { ":00000001FF" }).ToArray());
            var logic = Logic(true);
            var progress = new List<int>();
            logic.StateMachine.PropertyChanged += (s, e) => { if (e.PropertyName == "Progress") lock (progress) progress.Add(logic.StateMachine.Progress); };

            logic.UpdateFirmware(controller, hex);

            Until(() => tonometer.ReceivedImage != null && logic.StateMachine.Progress == 100);
            Assert.Equal(File.ReadAllText(hex).I32HexToBin(), tonometer.ReceivedImage);
            Assert.Equal(512, tonometer.ReceivedImage.Length);
            Assert.Equal(State.SendingFirmwareUpdate, logic.StateMachine.State);
            lock (progress)
            {
                Assert.Equal(0, progress[0]);
                Assert.True(progress.Distinct().Count() > 5 && progress.Zip(progress.Skip(1), (a, b) => a <= b).All(x => x));
            }
        }
    }
}
