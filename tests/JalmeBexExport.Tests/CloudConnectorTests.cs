/*
 * Tests how CloudConnector builds and posts a protobuf MeasurementsContainer and how it reads an
 * update error. Post starts an HttpListener on a free loopback port and points the
 * LocalBackEndApiUrl setting at it. It then logs in, creates and fills the container, captures the
 * single POST and answers it with 201. The setting is reset afterwards. The update test talks to
 * the class fixture instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Jalmebex.AppLogic;
using Jalmebex.Domain;
using Jalmebex.Properties;
using JalmeBex.Protobuf.Measurements;
using Xunit;

namespace JalmeBexExport.Tests
{
    public class CloudConnectorTests : IClassFixture<EndToEnd.CloudFixture>
    {
        /// <summary>
        /// Both offsets are fractional-hour values, +330 and -210 minutes, so the tests can check
        /// that minutes are carried exactly rather than rounded to hours.
        /// </summary>
        private static readonly DateTimeOffset DeviceTime = new DateTimeOffset(2024, 3, 1, 10, 20, 30, TimeSpan.FromMinutes(330));
        private static readonly DateTimeOffset ReadingTime = new DateTimeOffset(2024, 2, 29, 9, 5, 0, TimeSpan.FromMinutes(-210));

        /// <summary>
        /// Logs in to a local backend on this machine (the LocalBackEndApiUrl setting), posts the
        /// readings as the program does and returns the request path and the container received.
        /// </summary>
        private static Tuple<string, MeasurementsContainer> Post(DeviceType model, params TonometerMeasurement[] readings)
        {
            // Port 0 makes the system pick a free port; the probe is stopped so that HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The "api" suffix is why the captured path is /api/data/measurements.
            jalmeBexLink.Default.LocalBackEndApiUrl = url + "api";
            try
            {
                var cloud = new CloudConnector();
                Assert.NotNull(cloud.LoginAsync("SN-1", 1).Result.apiUrl);
                cloud.CreateProtoBuffer("SN-1", model, "1.2.3", DeviceTime);
                cloud.FillMeasurementsToProtoBuffer(readings.ToList(), model);
                // The post is started before GetContext, which blocks until the request arrives.
                // The response is closed before waiting on the task, because the task cannot
                // finish until the reply is sent.
                var posting = cloud.PostMeasurementsAsync();
                var context = listener.GetContext();
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                context.Response.StatusCode = 201;
                context.Response.Close();
                posting.Wait();
                Assert.Equal(HttpStatusCode.Created, cloud.LastStatusCode);
                return Tuple.Create(context.Request.Url.AbsolutePath, MeasurementsContainer.Parser.ParseFrom(body.ToArray()));
            }
            finally
            {
                // Cleared in finally so that later tests are not pointed at a closed listener.
                jalmeBexLink.Default.LocalBackEndApiUrl = "";
                listener.Close();
            }
        }

        [Fact]
        public void TheContainerCarriesDeviceAndReadingsWithTheIC200sTimeZoneOffset()
        {
            // The first reading fills every field. The second has patient id 0, null intermediates
            // and undefined eye and attitude, to show what empty input turns into.
            var sent = Post(DeviceType.TA031,
                new TonometerMeasurement(7, ReadingTime, Eye.Left, 15.5f, 2, DeviceAttitude.Horizontal, 3, new[] { 15f, 16f }.ToList(), true),
                new TonometerMeasurement(0, ReadingTime, Eye.Undefined, 20f, 1, DeviceAttitude.Undefined, 0, null, false));

            Assert.Equal("/api/data/measurements", sent.Item1);
            var c = sent.Item2;
            // The date and time are sent as the device's local wall clock, 10:20:30, not converted
            // to UTC; the offset travels separately.
            Assert.Equal(new[] { "SN-1", "TA031", "1.2.3", "2024-03-01", "10:20:30" },
                new[] { c.DeviceInfo.SerialNum, c.DeviceInfo.Model, c.DeviceInfo.FirmwareVersion, c.DeviceInfo.Date.Date, c.DeviceInfo.Date.Time });
            Assert.Equal(330, c.DeviceInfo.Date.TimezoneOffsetMinutes);
            Assert.True(c.DeviceInfo.Date.DeviceHasTimezone);

            var first = c.Measurements[0];
            Assert.Equal(Measurement.Types.Eye.Left, first.Eye);
            // For TA031, Horizontal maps to Pro, while Undefined maps to Unknown in the second
            // reading.
            Assert.Equal(Measurement.Types.Mode.Pro, first.Mode);
            Assert.Equal(new[] { "2024-02-29", "09:05:00" }, new[] { first.Time.Date, first.Time.Time });
            Assert.Equal(-210, first.Time.TimezoneOffsetMinutes);
            Assert.Equal(new object[] { 15.5f, 2, "7", 3, true }, new object[] { first.Iop, first.Stdl, first.AdditionalMetadata.PatientId, first.AdditionalMetadata.Inclination, first.AdditionalMetadata.Marked });
            Assert.Equal(new[] { 15f, 16f }, first.AdditionalMetadata.IntermediateResults);

            var second = c.Measurements[1];
            Assert.Equal(Measurement.Types.Eye.UndefinedEye, second.Eye);
            Assert.Equal(Measurement.Types.Mode.Unknown, second.Mode);
            // Patient id 0 gives an empty string, and null intermediates give an empty list.
            Assert.Equal("", second.AdditionalMetadata.PatientId);
            Assert.Empty(second.AdditionalMetadata.IntermediateResults);
        }

        /// <summary>
        /// The registry (the cloud stand-in) answers a serial it does not know with its error
        /// envelope.
        /// </summary>
        [Fact]
        public void AnUpdatesErrorIsTakenFromTheRegistrysEnvelope()
        {
            var cloud = new CloudConnector();
            cloud.LoginAsync("1234AB109", 1).Wait();

            var error = cloud.GetUpdatesAsync("1234AB109", "0123", DeviceType.JalmebexPro).Result.error;

            // The envelope's field and message are joined here so that one assertion covers both.
            Assert.Equal("machineSerialNumber: not registered", error.field + ": " + error.message);
        }

        [Theory]
        [InlineData(DeviceType.TA023, DeviceAttitude.Vertical, Measurement.Types.Mode.Tono)]
        [InlineData(DeviceType.IC100, DeviceAttitude.Undefined, Measurement.Types.Mode.Tono)]
        public void OtherModelsSendNoOffsetAndTheirOwnMode(DeviceType model, DeviceAttitude attitude, Measurement.Types.Mode mode)
        {
            // Unlike TA031, these models send offset 0 with DeviceHasTimezone false. Both Vertical
            // and Undefined attitude give Mode.Tono.
            var c = Post(model, new TonometerMeasurement(1, ReadingTime, Eye.Right, 12f, 1, attitude, 0, null, false)).Item2;

            Assert.Equal(0, c.DeviceInfo.Date.TimezoneOffsetMinutes);
            Assert.False(c.DeviceInfo.Date.DeviceHasTimezone);
            Assert.Equal(0, c.Measurements[0].Time.TimezoneOffsetMinutes);
            Assert.Equal(Measurement.Types.Eye.Right, c.Measurements[0].Eye);
            Assert.Equal(mode, c.Measurements[0].Mode);
        }
    }
}
