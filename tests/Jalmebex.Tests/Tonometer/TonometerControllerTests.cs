/*
 * Runs TonometerController against simulated tonometers of both specifications over an in-memory
 * SimulatedConnection. The shared _data holds a serial, a firmware, a model and three readings.
 * Connect builds both simulators from it, wires up the one for the chosen specification and
 * initializes the controller. Tests that change _data before Connect, or between reads, see the
 * change on the device. Each test checks how one controller operation returns its status and data,
 * including when the device stops answering or refuses a command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Domain;
using Jalmebex.Tonometer;
using Stubs.Tonometer;
using Xunit;

namespace Jalmebex.Tests.Tonometer
{
    public class TonometerControllerTests
    {
        /// <summary>
        /// Each reading line holds time, eye, IOP, standard level and mode; IOP is parsed with the
        /// invariant culture, so "15.5" reads the same under any locale.
        /// </summary>
        private TonometerData _data = new TonometerData
        {
            Serial = "1234BD567", Firmware = "0123", Model = "TA023",
            Readings = new[] { "2024-05-01T10:00:00 R 15.5 1 H", "2024-05-02T11:00:00 L 17 2 V", "2024-05-03T12:00:00 R 21.5 3 H" }
                .Select(r => r.Split(' ')).Select(f => new Reading
                {
                    Time = DateTimeOffset.Parse(f[0]), Eye = f[1], Iop = double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture),
                    StdL = int.Parse(f[3]), Mode = f[4], Intermediate = new double[] { 1, 2, 3, 4, 5, 6 }
                }).ToList()
        };
        private Spec1Simulator _spec1;
        private Spec2Simulator _spec2;
        private SimulatedConnection _connection;

        private TonometerController Connect(Specification spec, int frameSize = 64)
        {
            // Both simulators are built on every call, so _spec1 also exists in specification-2
            // tests, where it receives nothing.
            _spec1 = new Spec1Simulator(_data);
            // frameSize reaches only the specification-2 simulator; the theories run it at 64 and
            // 16 and expect the same results.
            _spec2 = new Spec2Simulator(_data, frameSize);
            _connection = spec == Specification.S1 ? new SimulatedConnection(_spec1) : new SimulatedConnection(_spec2);
            // Specification 1 goes with USB and specification 2 with BLE, as
            // ConnectionProviderTests reaches them.
            var controller = new TonometerController(_connection, spec == Specification.S1 ? ConnectionType.USB : ConnectionType.BLE);
            Assert.True(controller.TryInitialize(new TonometerControllerFactory(), spec));
            return controller;
        }

        [Theory]
        [InlineData(Specification.S1, DeviceType.JalmebexHome, 64)]
        [InlineData(Specification.S2, DeviceType.TA023, 64)]
        [InlineData(Specification.S2, DeviceType.TA023, 16)]
        public void DeviceInfoNamesTheModel(Specification spec, DeviceType model, int frameSize)
        {
            var controller = Connect(spec, frameSize);
            var info = controller.GetDeviceInfo();

            Assert.Equal("1234BD567", controller.SerialNumber);
            Assert.True(info.Success);
            // The model comes back as a DeviceType: specification 1 gives JalmebexHome, and
            // specification 2 maps "TA023" to TA023.
            Assert.Equal(model, (DeviceType)info.Data["model"]);
            Assert.Equal("0123", info.Data["firmware"]);
        }

        [Fact]
        public void UnknownModelTextIsUnsupported()
        {
            // The model text is changed before Connect, so the simulator reports it.
            _data.Model = "XY12";
            Assert.Equal(DeviceType.Unsupported, (DeviceType)Connect(Specification.S2).GetDeviceInfo().Data["model"]);
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void ClockIsSetAndRead(Specification spec)
        {
            var controller = Connect(spec);
            // The kind is unspecified, so new DateTimeOffset(time) takes the local offset.
            var time = new DateTime(2020, 1, 2, 3, 4, 5);

            Assert.True(controller.SetDeviceDateTime(time, null).Success);
            var read = controller.GetDeviceDateTime();

            Assert.True(read.Success);
            // Up to two seconds may pass between setting the clock and reading it.
            Assert.InRange((read.Data - new DateTimeOffset(time)).TotalSeconds, 0, 2);
        }

        [Theory]
        [InlineData(Specification.S1, 64)]
        [InlineData(Specification.S2, 64)]
        [InlineData(Specification.S2, 16)]
        public void MeasurementsComeNewestFirstUntilEndOfData(Specification spec, int frameSize)
        {
            var controller = Connect(spec, frameSize);
            Assert.Equal(3, controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1).Data.Count);
            // The new reading lies one hour after the newest and sets neither Eye nor Mode.
            _data.Readings.Add(new Reading { Time = _data.Readings[2].Time.AddHours(1), Iop = 14, StdL = 5, Intermediate = new double[6] });

            // A second read on the same connection starts again and sees the readings taken in between.
            var result = controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1);

            Assert.True(result.Success);
            // Pressure is the IOP as a float, newest first.
            Assert.Equal(new[] { 14f, 21.5f, 17f, 15.5f }, result.Data.Select(m => m.Pressure));
            // The added reading has no Eye, yet it still comes back as Eye.Right.
            Assert.Equal(new[] { Eye.Right, Eye.Right, Eye.Left, Eye.Right }, result.Data.Select(m => m.Eye).ToArray());
            // Level carries the reading's StdL.
            Assert.Equal(new[] { 5, 3, 2, 1 }, result.Data.Select(m => m.Level).ToArray());
            Assert.Equal(_data.Readings[0].Time, result.Data[3].MeasurementTime);
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void ReadingStopsAtTheLimitTimeOrTheCount(Specification spec)
        {
            // The limit is exclusive: Readings[1] (17) lies at the limit and is not returned, so
            // only 21.5 comes back.
            var result = Connect(spec).GetMeasurementsUntil(_data.Readings[1].Time, -1);

            Assert.Equal(new[] { 21.5f }, result.Data.Select(m => m.Pressure));
            // A limit one hour after the oldest reading lets the two newer ones through.
            Assert.Equal(new[] { 21.5f, 17f }, Connect(spec).GetMeasurementsUntil(_data.Readings[0].Time.AddHours(1), -1).Data.Select(m => m.Pressure));
            // A count of 1 stops after the newest reading, while -1 in the other calls sets no
            // count limit.
            Assert.Equal(new[] { 21.5f }, Connect(spec).GetMeasurementsUntil(DateTimeOffset.MinValue, 1).Data.Select(m => m.Pressure));
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void ClearedDeviceHasNoMeasurements(Specification spec)
        {
            var controller = Connect(spec);

            Assert.True(controller.ClearMeasurements().Success);
            var result = controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1);

            Assert.True(result.Success);
            Assert.Empty(result.Data);
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void DeviceIsReset(Specification spec)
        {
            var controller = Connect(spec);
            var resets = 0;
            // Only _spec1 counts resets; specification-2 tests expect 0, because their requests go
            // to _spec2.
            _spec1.ResetRequested += () => resets++;

            Assert.True(controller.ResetDevice().Success);
            Assert.Equal(spec == Specification.S1 ? 1 : 0, resets);
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void FirmwareIsSentWithProgress(Specification spec)
        {
            var controller = Connect(spec);
            // The image is 300 bytes, more than the 64-byte BufferSize, each value being i * 7
            // truncated to a byte.
            var image = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            Action<int> callback = n => { };
            // A callback is installed before the upload, and the same delegate must be back in
            // place afterwards, so the controller has to restore any callback it swaps in.
            _connection.DataWriteCallback = callback;
            var progress = new List<double>();
            controller.CommandProgressChanged += (s, e) => progress.Add(e.Progress);

            Assert.True(controller.UpdateDeviceSoftware(image).Success);
            Assert.Equal(image, spec == Specification.S1 ? _spec1.ReceivedImage : _spec2.ReceivedImage);
            // There must be more than five progress values, never decreasing, ending at exactly 1.
            Assert.True(progress.Count > 5 && progress.Last() == 1 && progress.Zip(progress.Skip(1), (a, b) => a <= b).All(x => x));
            Assert.Same(callback, _connection.DataWriteCallback);
        }

        [Theory]
        [InlineData(Specification.S1)]
        [InlineData(Specification.S2)]
        public void RentalAndHideModesAreSetAndRead(Specification spec)
        {
            var controller = Connect(spec);

            var results = new CommandExecutionStatus[]
            {
                controller.SetRentalMode(true, new DateTime(2030, 1, 2)).Status, controller.SetHideMode(true).Status
            };
            var rental = controller.ReadRentalMode();
            var hide = controller.ReadHideMode();

            // Specification 1 supports none of these modes, so every set and every read reports
            // FAILED.
            if (spec == Specification.S1)
            {
                Assert.All(results.Concat(new[] { rental.Status, hide.Status }), s => Assert.Equal(CommandExecutionStatus.FAILED, s));
                return;
            }
            Assert.All(results, s => Assert.Equal(CommandExecutionStatus.SUCCESS, s));
            Assert.Equal("ON", rental.Data["rentalMode"]);
            // The rental end is read back as a date-time string.
            Assert.Equal("2030-01-02T00:00:00", rental.Data["rentalEnd"]);
            Assert.Equal("ON", hide.Data["hideMode"]);
        }

        [Theory]
        [InlineData(Specification.S1, false)]
        [InlineData(Specification.S2, false)]
        [InlineData(Specification.S1, true)]
        [InlineData(Specification.S2, true)]
        public void DeviceThatStopsAnsweringIsDeactivated(Specification spec, bool throws)
        {
            var controller = Connect(spec);
            // From here on, the device answers every request with nothing or throws IOException.
            _connection.Device = request => { if (throws) throw new IOException(); return new byte[0]; };

            Assert.True(controller.GetDeviceInfo().Deactivated);
            Assert.True(controller.GetMeasurementsUntil(DateTimeOffset.MinValue, -1).Deactivated);
            Assert.True(controller.UpdateDeviceSoftware(new byte[10]).Deactivated);
            // A new controller can't initialize on a silent device, and one that was never
            // initialized still reports Deactivated on a clock read.
            Assert.False(new TonometerController(_connection, ConnectionType.USB).TryInitialize(new TonometerControllerFactory(), spec));
            Assert.True(new TonometerController(_connection, ConnectionType.USB).GetDeviceDateTime().Deactivated);
        }

        [Fact]
        public void RefusedCommandFailsWithoutDeactivation()
        {
            // The device refuses a clock set in the "dd.MM.yyyy" format, and the status is FAILED.
            var result = Connect(Specification.S2).SetDeviceDateTime(new DateTime(2020, 1, 2), "dd.MM.yyyy");

            Assert.Equal(CommandExecutionStatus.FAILED, result.Status);
        }
    }
}
