/*
 * Packages tonometer readings into a protocol-buffer container and exchanges data with the cloud
 * backend through one shared Service instance. CreateProtoBuffer must run before
 * FillMeasurementsToProtoBuffer and PostMeasurementsAsync, because both use the container field
 * and it stays unset until then. LoginAsync authenticates and resolves the backend for a serial,
 * and PostMeasurementsAsync sends the filled container. LastStatusCode keeps the HTTP status from
 * the most recent authentication or post. DeviceConnectedAsync stores the settings the backend
 * returns, which GetDeviceSettings then hands back.
 */
using Google.Protobuf;
using JalmeBex.Protobuf.Measurements;
using Jalmebex.Domain;
using Jalmebex.EXPORT;
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Net;

namespace Jalmebex.AppLogic
{
    /// <summary>
    /// Provides synchronization functionality between jalmeBex USB tonometers
    /// and Cloud API
    /// </summary>
    public sealed class CloudConnector
    {
        /// <summary>
        /// Written only by DeviceConnectedAsync and read only by GetDeviceSettings.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Built by CreateProtoBuffer, emptied and refilled by FillMeasurementsToProtoBuffer, and
        /// sent by PostMeasurementsAsync.
        /// </summary>
        private MeasurementsContainer _measurementsProtocolBuffer;
        private Service _service;

        static int GetTimeZoneOffsetInMinutes(DateTimeOffset date, DeviceType model = default(DeviceType))
        {
            int dateOffsetInMinutes = 0;
            // Only TA031 devices report a zone offset; every other model yields 0.
            if (model == DeviceType.TA031)
            {
                // The "zzz" format gives a sign, two hour digits, a colon and two minute digits,
                // for example "+02:00"; removing the colon gives "+0200" for the regex.
                string offsetText = date.ToString("zzz", System.Globalization.CultureInfo.InvariantCulture);
                offsetText = offsetText.Replace(":", "");

                var regex = new System.Text.RegularExpressions.Regex(@"([-|+]\d{2})(\d{2})");

                var match = regex.Match(offsetText);
                if (match.Success)
                {
                    int hours, minutes;
                    try
                    {
                        hours = int.Parse(match.Groups[1].ToString());
                        minutes = int.Parse(match.Groups[2].ToString());

                        // The minutes take the sign of the hours: "+0200" gives 120, and "-0530"
                        // gives -5*60 - 30 = -330.
                        dateOffsetInMinutes = hours * 60 + (hours < 0 ? -minutes : minutes);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is only logged, and the method returns 0.
                        System.Console.WriteLine("GetTimeZoneOffsetInMinutes: " + ex.ToString());
                    }
                }
            }
            return dateOffsetInMinutes;
        }

        public CloudConnector()
        {
            _service = new Service();
        }

        /// <summary>
        /// Overwritten on every authentication attempt in LoginAsync and on every
        /// PostMeasurementsAsync call.
        /// </summary>
        public HttpStatusCode LastStatusCode { get; internal set; }

        /// <summary>
        /// Replaces any earlier container, so measurements from a previous device are dropped. Date
        /// and time use quoted literal separators, so the current culture cannot change them.
        /// </summary>
        public void CreateProtoBuffer(string serial, DeviceType model, string fw, DateTimeOffset deviceDt)
        {
            _measurementsProtocolBuffer = new MeasurementsContainer()
            {
                DeviceInfo = new JalmeBex.Protobuf.Measurements.DeviceInfo()
                {
                    SerialNum = serial,
                    Model = model.ToString(),
                    FirmwareVersion = fw,
                    Date = new LocalDateTime()
                    {
                        Date = deviceDt.ToString("yyyy'-'MM'-'dd"),
                        Time = deviceDt.ToString("HH':'mm':'ss"),
                        TimezoneOffsetMinutes = GetTimeZoneOffsetInMinutes(deviceDt, model),
                        DeviceHasTimezone = model == DeviceType.TA031 ? true : false
                    }
                }
            };
        }

        public void FillMeasurementsToProtoBuffer(List<TonometerMeasurement> measurements, DeviceType model)
        {
            // Clearing first makes a repeated call replace the measurement list instead of
            // appending to it.
            _measurementsProtocolBuffer.Measurements.Clear();
            foreach (var item in measurements)
            {
                // Any eye value other than Left or Right becomes UndefinedEye.
                var measurementEye = item.Eye == Domain.Eye.Left ? Measurement.Types.Eye.Left :
                                    (item.Eye == Domain.Eye.Right ? Measurement.Types.Eye.Right :
                                     Measurement.Types.Eye.UndefinedEye);

                Measurement.Types.Mode measurementMode;

                switch (model)
                {
                    // IC100 and IC100S always report Tono mode, whatever attitude the reading has.
                    case DeviceType.IC100:
                    case DeviceType.IC100S:
                        measurementMode = Measurement.Types.Mode.Tono;
                        break;
                    default:
                        // For other models, an Undefined attitude maps to Unknown, Horizontal to
                        // Pro, and any other attitude to Tono.
                        measurementMode = item.DeviceAttitude == DeviceAttitude.Undefined ? Measurement.Types.Mode.Unknown :
                                            item.DeviceAttitude == DeviceAttitude.Horizontal ? Measurement.Types.Mode.Pro :
                                            Measurement.Types.Mode.Tono;
                        break;
                }

                var dt = item.MeasurementTime;
                // A patient Id below 1 is sent as an empty string, so 0 gives "" and 42 gives
                // "42".
                var measurement = new Measurement
                {
                    Eye = measurementEye,
                    Time = new LocalDateTime
                    {
                        Date = dt.ToString("yyyy'-'MM'-'dd"),
                        Time = dt.ToString("HH':'mm':'ss"),
                        TimezoneOffsetMinutes = GetTimeZoneOffsetInMinutes(dt, model),
                        DeviceHasTimezone = model == DeviceType.TA031 ? true : false
                    },
                    Iop = item.Pressure,
                    Mode = measurementMode,
                    Stdl = item.Level,
                    AdditionalMetadata = new AdditionalMetadata()
                    {
                        PatientId = item.Id < 1 ? "" : item.Id.ToString(),
                        Inclination = item.Inclination,
                        Marked = item.Marked
                    }
                };
                // When intermediate results are null, the list in the message stays empty.
                if (item.IntermediateResults != null)
                {
                    foreach (float intermediateResult in item.IntermediateResults)
                    {
                        measurement.AdditionalMetadata.IntermediateResults.Add(intermediateResult);
                    }
                }
                _measurementsProtocolBuffer.Measurements.Add(measurement);
            }
        }

        /// <summary>
        /// The loop body always runs at least once. With the default of 3, it makes up to three
        /// authentication attempts and stops early once the backend has an apiUrl. GetBackend is
        /// called only after an OK authentication. If every attempt fails, the returned Backend can
        /// still have a null apiUrl.
        /// </summary>
        public async System.Threading.Tasks.Task<Backend> LoginAsync(string serial, int retries = 3)
        {
            var CloudBackend = new Backend();
            do
            {
                var authorization = await _service.Authenticate();
                LastStatusCode = authorization.status;
                if (authorization.status == HttpStatusCode.OK)
                {
                    CloudBackend = await _service.GetBackend(serial);
                }
                // The retry counter drops on every pass, including passes where authentication
                // failed.
                retries--;
            } while (retries > 0 && CloudBackend.apiUrl == null);
            return CloudBackend;
        }

        public async System.Threading.Tasks.Task PostMeasurementsAsync()
        {
            // Sends the whole container built by the two preceding calls and keeps the returned
            // status.
            LastStatusCode = await _service.PostMeasurements2(_measurementsProtocolBuffer);
        }

        /// <summary>
        /// Informs cloud, that device is connected or disconnected to the application
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <param name="connected">Device connected to the software or disconnected</param>
        public async System.Threading.Tasks.Task DeviceConnectedAsync(string serial, bool connected)
        {
            Logger.Info("CloudConnector: Send device connection state to the backend: Serial: " + serial + " , Device connected: " + connected.ToString());
            var response = await _service.IndicateDeviceConnection(serial, connected);
            // Every call overwrites the stored settings with the response data, disconnect calls
            // included.
            settings = response.Data;
            Logger.Info("CloudConnector: Device connection state: HTTP response: " + response.HttpStatus.ToString());
        }

        /// <summary>
        /// Returns updates available for given device. Device is identified by its serial number.
        /// </summary>
        /// <param name="serial">Device serial number</param>
        /// <param name="fw">Device firmware version</param>
        /// <param name="deviceType">Device type used for model verification on the cloud/backend side</param>
        /// <returns>Updates available</returns>
        public async System.Threading.Tasks.Task<Updates> GetUpdatesAsync(string serial, string fw, Domain.DeviceType deviceType)
        {
            var updates = await _service.GetUpdates(serial, fw, deviceType);
            // Only logs to the console; the result is returned unchanged.
            Console.WriteLine("CloudConnector: Updates: " + updates.ToString());
            return updates;
        }

        /// <summary>
        /// Returns device settings downloaded from backend/cloud
        /// </summary>
        /// <returns>Settings</returns>
        public Settings GetDeviceSettings()
        {
            // Returns whatever the last DeviceConnectedAsync stored; before that call this is the
            // field's default value.
            return settings;
        }

    }



}
