/*
 * Runs TonometerDevice against the simulated Spec2 tonometer without Bluetooth:
 * SimulatedConnection passes each request to the simulator and returns its concatenated reply
 * frames, and Activate builds a controller over it, initializes it for Specification.S2 and reads
 * the device info before a test uses the device. The tests then check rental mode in both
 * directions, clock correction, importing only new readings, and a device list item's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Tonometer;
using Jalmebex.ViewModels;
using Stubs.Tonometer;
using Xunit;

namespace JalmeBexExport.Tests
{
    /// <summary>
    /// The BLE link in memory: each request goes to the simulated Spec2 tonometer and its reply
    /// frames come back in one piece.
    /// </summary>
    internal sealed class SimulatedConnection : IConnectionIO
    {
        private readonly Spec2Simulator _tonometer;

        public SimulatedConnection(Spec2Simulator tonometer)
        {
            _tonometer = tonometer;
        }

        public Action<int> DataWriteCallback { get; set; }
        public Action<int> DataReadCallback { get; set; }
        public uint BufferSize => 64;

        /// <summary>
        /// A single response is served by the same path, since the simulator returns its whole
        /// answer at once.
        /// </summary>
        public byte[] SendDataAndWaitResponse(byte[] buffer)
        {
            return SendDataAndWaitMultipleResponses(buffer);
        }

        public byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null)
        {
            return _tonometer.Answer(buffer).SelectMany(frame => frame).ToArray();
        }
    }

    public class TonometerDeviceTests
    {
        /// <summary>
        /// A HOME2 as the program activates it; every test uses its own serial, since descriptions
        /// are kept per serial for the whole run.
        /// </summary>
        private static TonometerDevice Activate(TonometerData data, out TonometerController controller)
        {
            // Model and firmware are set on every data object, so each test's device reports the
            // same model and version.
            data.Model = "TA023";
            data.Firmware = "2.0.1";
            controller = new TonometerController(new SimulatedConnection(new Spec2Simulator(data)), ConnectionType.BLE);
            Assert.True(controller.TryInitialize(new TonometerControllerFactory(), Specification.S2));
            var device = new TonometerDevice(controller);
            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.UpdateDeviceInfo());
            return device;
        }

        [Fact]
        public void RentalModeIsTakenFromTheDevice()
        {
            var data = new TonometerData { Serial = "0001RE001", Rental = true, RentalEnd = new DateTime(2030, 5, 6, 7, 8, 9) };
            var device = Activate(data, out _);

            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.ReadRentalMode());

            Assert.True(device.Description.RentalStatus.Mode);
            Assert.Equal(data.RentalEnd, device.Description.RentalStatus.End);
        }

        /// <summary>
        /// With rental on and an end of 0001-01-01, the device receives 2000-01-01 while the
        /// description keeps 1970-01-01; with rental off the device also receives 2000-01-01 but
        /// the description keeps the given end.
        /// </summary>
        [Theory]
        [InlineData(true, "0001-01-01", "1970-01-01", "2000-01-01")]
        [InlineData(false, "2031-02-03 04:05:06", "2031-02-03 04:05:06", "2000-01-01")]
        public void RentalModeIsWrittenWithAnEndBefore2000KeptAs1970AndSentAs2000(bool on, string end, string kept, string sent)
        {
            // Rental starts opposite to the requested state, so the assertions show the write
            // changed it; each row has its own serial.
            var data = new TonometerData { Serial = on ? "0001RE002" : "0001RE003", Rental = !on };
            var device = Activate(data, out _);

            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.SetRentalMode(on, DateTime.Parse(end)));

            Assert.Equal(on, data.Rental);
            Assert.Equal(DateTime.Parse(sent), data.RentalEnd);
            Assert.Equal(on, device.Description.RentalStatus.Mode);
            Assert.Equal(DateTime.Parse(kept), device.Description.RentalStatus.End);
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(-90, true)]
        public void TheDeviceClockIsSetOnlyWhenMoreThanTwoSecondsOff(int offSeconds, bool set)
        {
            TonometerController controller;
            // The serial carries the offset, for example -90 gives 0001CL090 and 0 gives
            // 0001CL000, so each row gets its own description.
            var device = Activate(new TonometerData { Serial = "0001CL" + (-offSeconds).ToString("000") }, out controller);
            if (offSeconds != 0)
                controller.SetDeviceDateTime(DateTime.Now.AddSeconds(offSeconds), null);

            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.UpdateTime());

            // TimeUpdated is filled only when the clock was corrected; either way the device clock
            // ends within two seconds of now.
            Assert.Equal(set, device.Description.TimeUpdated != null);
            Assert.InRange((DateTimeOffset.Now - controller.GetDeviceDateTime().Data).TotalSeconds, -2, 2);
        }

        [Fact]
        public void OnlyReadingsNewerThanTheLastOneReadAreAdded()
        {
            var data = new TonometerData { Serial = "0001RD001" };
            var start = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);
            data.Readings.Add(new Reading { Time = start, Iop = 14, Intermediate = new double[6] });
            var device = Activate(data, out _);

            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.ReadMeasurements());
            // A second read with nothing newer than the last timestamp reports no new
            // measurements.
            Assert.Equal(TonometerError.TONOMETER_NO_NEW_MEASUREMENTS, device.ReadMeasurements());
            data.Readings.Add(new Reading { Time = start.AddMinutes(1), Eye = "L", Iop = 16, Intermediate = new double[6] });
            Assert.Equal(TonometerError.TONOMETER_NO_ERROR, device.ReadMeasurements());

            // The newest reading comes first, and the last read time moves to it.
            Assert.Equal(new[] { 16f, 14f }, device.Description.AllMeasurements.Select(m => m.Pressure));
            Assert.Equal(start.AddMinutes(1), device.Description.LastReadTimeStamp);
        }

        [Fact]
        public void AnInactiveDeviceReportsDeactivationWhenItsTimeIsUpdated()
        {
            // A device made with a null controller returns the deactivation error instead of
            // throwing.
            Assert.Equal(TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION, new TonometerDevice(null).UpdateTime());
        }

        [Fact]
        public void AListItemTakesTheStateItIsUpdatedWith()
        {
            var item = new DeviceListItem("JalmeBex TA023", "BluetoothLE#1", ConnectionType.BLE, new Dictionary<string, bool> { { "connected", false }, { "paired", false } }, null);

            item.UpdateInfo(new Dictionary<string, bool> { { "connected", true }, { "paired", true } });

            // Created with both states false, the item reports connected, unpairable and
            // connection initialized once both are updated to true.
            Assert.Equal(new[] { true, true, true }, new[] { item.IsConnected, item.IsUnpairable, item.IsConnectionInitialized });
        }
    }
}
