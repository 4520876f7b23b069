/*
 * Implements the first-specification device command set over an IConnectionIO. Each operation
 * builds a single-letter CommandSpec1 frame and sends it with SendDataAndWaitResponse. The reply
 * is parsed with CommandSpec1.FromBytes against the expected keys, and the value and error are
 * wrapped in a CommandExecutionResult. Some operations build on others: device info reads the
 * serial and then the firmware, the model is derived from the serial's sixth character, and the
 * filtered measurement read first pulls every stored measurement. The firmware update is a
 * three-step exchange on the same letter, and the rental and hide operations return NOT_SUPPORTED
 * without touching the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Jalmebex.Commands.Specification2;
using Jalmebex.Connections.Connection;
using Jalmebex.Domain;

namespace Jalmebex.Commands.Specification1
{
    public sealed class CommandHandlerSpec1 : ICommandHandler
    {
        /// <summary>
        /// Calculates the effective maximum payload data size that can be
        /// sent to the device in a single package.
        /// </summary>
        /// <returns></returns>
        /// 
        public int GetMaxPayloadSize(IConnectionIO writer)
        {
            // Is 3 bytes is the fixed size of the header
            return (int)writer.BufferSize - (int)CommandSpec1.HEADER_SIZE;
        }

        public CommandExecutionResult<Dictionary<string, string>> GetDeviceInfo(IConnectionIO writer)
        {
            var ret = new Dictionary<string, string>();
            // The serial is read first. A failure there returns null data with its error, and the
            // firmware is never requested.
            var deviceSerial = GetSerialNumber(writer);

            if (!deviceSerial.Success)
                return new CommandExecutionResult<Dictionary<string, string>>(null, deviceSerial.Error);


            var deviceFw = GetSoftwareVersion(writer);

            if (!deviceFw.Success)
                return new CommandExecutionResult<Dictionary<string, string>>(null, deviceFw.Error);

            ret["firmware"] = deviceFw.Data;
            ret["serial"] = deviceSerial.Data;
            // The model comes from the serial string alone, with no further device exchange.
            ret["model"] = DetermineDeviceType(deviceSerial.Data);
            
            // On success the result carries the serial read's error code, which has already passed
            // the Success check.
            return new CommandExecutionResult<Dictionary<string, string>>(ret, deviceSerial.Error);
        }

        public CommandExecutionResult<Dictionary<string, string>> ReadRentalMode(IConnectionIO writer)
        {
            // Not supported
            return new CommandExecutionResult<Dictionary<string, string>>(null, CommandErrorCode.NOT_SUPPORTED);
        }

        public CommandExecutionResult SetRentalMode(IConnectionIO writer, bool trueFalse, DateTime rentalEndTime)
        {
            // Not supported
            return new CommandExecutionResult(CommandErrorCode.NOT_SUPPORTED);
        }

        public CommandExecutionResult<Dictionary<string, string>> ReadHideMode(IConnectionIO writer)
        {
            // Not supported
            return new CommandExecutionResult<Dictionary<string, string>>(null, CommandErrorCode.NOT_SUPPORTED);
        }

        public CommandExecutionResult SetHideMode(IConnectionIO writer, bool trueFalse)
        {
            // Not supported
            return new CommandExecutionResult(CommandErrorCode.NOT_SUPPORTED);
        }

        public CommandExecutionResult ClearMeasurements(IConnectionIO writer)
        {
            // 'C' expects an ACK reply, and the result is whatever error FromBytes reports for it.
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'C').MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.ACK);

            return new CommandExecutionResult(parsed.ErrorCode);
        }

        public CommandExecutionResult<DateTimeOffset> GetDeviceDateTime(IConnectionIO writer)
        {
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'T').MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.DT);

            // MinValue is returned alongside any error, whether the reply failed to parse against
            // DT or its text is not a valid date.
            var dateTime = DateTimeOffset.MinValue;

            if (parsed.ErrorCode == CommandErrorCode.NO_ERROR)
            {
                // Try to parse with unspecified timezone
                if (!DateTimeOffset.TryParseExact(parsed[ParamS1.DT].ToString(), "yy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                {
                    // Either of the two date forms in the ParamS1.DT pattern is accepted. Because
                    // the text has no offset and DateTimeStyles.None is used, the local time
                    // zone's offset is assumed.
                    if (!DateTimeOffset.TryParseExact(parsed[ParamS1.DT].ToString(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                    {
                        // Text that matched the DT pattern but is not a real date, such as month
                        // 13, ends in PARSING_ERROR with MinValue.
                        return new CommandExecutionResult<DateTimeOffset>(dateTime, CommandErrorCode.PARSING_ERROR);
                    }
                }
            }

            return new CommandExecutionResult<DateTimeOffset>(dateTime, parsed.ErrorCode);
        }

        private string DetermineDeviceType(string serial)
        {
            if (serial == null)
                return null;

            // Index 5 is the sixth character, which for the SN shape of four digits, two letters
            // and three digits is the second letter. For example, 1234AB567 gives 'B' and
            // JalmebexPro, and the match is case-sensitive, so a lowercase 'b' gives Unsupported.
            if (serial.Length < 6)
                return "None";

            switch (serial[5])
            {
                case 'B':
                    return "JalmebexPro";
                case 'C':
                    return "JalmebexOne";
                case 'D':
                    return "JalmebexHome";
                default:
                    return "Unsupported";
            }
        }

        public CommandExecutionResult<string> GetDeviceType(IConnectionIO writer)
        {
            // The model is derived from whatever data the serial read returned, and that read's
            // error is passed through unchanged.
            var resp = GetSerialNumber(writer);

            return new CommandExecutionResult<string>(DetermineDeviceType(resp.Data), resp.Error);
        }

        private TonometerMeasurement GetNextMeasurement(IConnectionIO writer, out bool end, ref CommandErrorCode error)
        {
            // Each 'M' answers the next stored measurement.
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'M').MakeSendBuffer());

            // Per the lookup table, DT, StdL and IOP are required while Eye and Mode are optional.
            // A reply missing either optional key still parses, but one missing a required key
            // gives PARSING_ERROR.
            var parsed = CommandSpec1.FromBytes(resp, ParamS1.DT, ParamS1.StdL, ParamS1.IOP, ParamS1.Eye, ParamS1.Mode);

            if (parsed == null)
                parsed = CommandSpec1.FromBytes(resp, ParamS1.EOD);

            // examine end of data, and take account of missing (0) data also so that we never get stuck
            end = (resp.Length == 0 || resp[0] == 0xFF || resp[0] == 0x00 || (parsed != null && parsed[ParamS1.EOD] != null));

            // The error is updated only for non-end replies, so it holds the code of the last
            // reading reply rather than the end marker.
            if (!end)
                error = parsed.ErrorCode;

            if (parsed != null && parsed.ErrorCode == CommandErrorCode.NO_ERROR && !end)
            {
                // Answer is parsed successfully, and do not have an error
                var eye = (parsed[ParamS1.Eye] as string) == "" || (parsed[ParamS1.Eye] as string) == "R" ? Eye.Right : Eye.Left;

                // A missing Mode keeps the enum's default value. H means horizontal and anything
                // else means vertical.
                var attitude = parsed[ParamS1.Mode] == null
                    ? default(DeviceAttitude)
                    : parsed[ParamS1.Mode].Equals("H") ? DeviceAttitude.Horizontal : DeviceAttitude.Vertical;

                // The device's space between date and time is replaced with 'T' to form ISO 8601
                // text for DateTimeOffset.Parse. IOP is converted with the invariant culture, so
                // '.' is the decimal point.
                var measurement = new TonometerMeasurement
                    (
                        0, // hardcoded zero since no measurement id from device
                        DateTimeOffset.Parse(parsed[ParamS1.DT].ToString().Replace(' ', 'T')),
                        eye,
                        Convert.ToSingle(parsed[ParamS1.IOP], CultureInfo.InvariantCulture),
                        Convert.ToInt32(parsed[ParamS1.StdL]),
                        attitude,
                        0,
                        null,
                        false
                        );

                return measurement;
            }

            return null;
        }

        public CommandExecutionResult<List<TonometerMeasurement>> GetMeasurements(IConnectionIO writer)
        {
            var list = new List<TonometerMeasurement>();
            var error = CommandErrorCode.NO_ERROR;
            var end = false;
            // The error from the last reading reply wins (the end-of-data reply is none), and the
            // loop runs until the device signals end of data.
            while (!end)
            {
                var meas = GetNextMeasurement(writer, out end, ref error);

                // Replies that end the data or fail to parse produce null and are skipped, so the
                // list holds only readable measurements.
                if (meas != null)
                    list.Add(meas);
            }

            return new CommandExecutionResult<List<TonometerMeasurement>>(list, error);
        }

        public CommandExecutionResult<string> GetSerialNumber(IConnectionIO writer)
        {
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'S').MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.SN);

            return new CommandExecutionResult<string>(parsed[ParamS1.SN] as string, parsed.ErrorCode);
        }

        public CommandExecutionResult<string> GetSoftwareVersion(IConnectionIO writer)
        {
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'V').MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.FW);

            return new CommandExecutionResult<string>(parsed[ParamS1.FW] as string, parsed.ErrorCode);
        }

        public CommandExecutionResult ResetDevice(IConnectionIO writer)
        {
            // The reset reply is read but not examined, so the result is always NO_ERROR.
            writer.SendDataAndWaitResponse(new CommandSpec1((byte)'R').MakeSendBuffer());

            return new CommandExecutionResult(CommandErrorCode.NO_ERROR);
        }

        public CommandExecutionResult SetDeviceDateTime(IConnectionIO writer, DateTime newDateTime, string formatter = null)
        {
            // The quoted separators keep '-', ' ' and ':' literal under any culture, which
            // produces the four-digit-year form the DT pattern accepts. The time is sent as given,
            // with no zone.
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'T')
                {
                    { ParamS1.DT, newDateTime.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") }
                }.MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.ACK);

            return new CommandExecutionResult(parsed.ErrorCode);
        }

        public CommandExecutionResult UpdateDeviceSoftware(IConnectionIO writer, byte[] softwareData)
        {
            // Each chunk fills one send buffer. With BufferSize 64 the chunk is 61 bytes, framed
            // as '#', length 64 and the 'U' command byte, so 150 bytes are sent as 61, 61 and 28.
            int transmitChunkSize = (int)(writer.BufferSize - CommandSpec1.HEADER_SIZE);
            int offset = 0;

            // start new update session
            var resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'U').MakeSendBuffer());

            var parsed = CommandSpec1.FromBytes(resp, ParamS1.sOK);
            
            // A reply without the expected acknowledgment ends the update at that step, and no
            // further frames are sent.
            if (parsed.ErrorCode != CommandErrorCode.NO_ERROR)
                return new CommandExecutionResult(parsed.ErrorCode);

            // iterate data in chunks that the buffer will take
            while (offset < softwareData.Length)
            {
                // if remaining length is less than transmit data, 
                // then make transmit length match the remaining data
                byte[] chunk = new byte[offset + transmitChunkSize > softwareData.Length ?
                    softwareData.Length - offset : transmitChunkSize];

                Array.ConstrainedCopy(softwareData, offset, chunk, 0, chunk.Length);

                offset += chunk.Length;

                // The BINARY key's description is binary, so the chunk is encoded as raw bytes
                // rather than text.
                resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'U')
                {
                        { ParamS1.BINARY, chunk }
                }.MakeSendBuffer());

                // if at last iteration, the response is "bOK" instead of "qOK"
                parsed = CommandSpec1.FromBytes(resp, ParamS1.qOK);

                if (parsed.ErrorCode != CommandErrorCode.NO_ERROR)
                    return new CommandExecutionResult(parsed.ErrorCode);
            } 

            // finish 
            resp = writer.SendDataAndWaitResponse(new CommandSpec1((byte)'U').MakeSendBuffer());
            // The finish reply must contain fOK. With empty software data the loop never runs, so
            // only the start and finish frames are exchanged.
            parsed = CommandSpec1.FromBytes(resp, ParamS1.fOK);
            
            return new CommandExecutionResult(parsed.ErrorCode);
        }

        public CommandExecutionResult<List<TonometerMeasurement>> GetMeasurementsUntil(IConnectionIO writer, DateTimeOffset limit, int maxCnt)
        {
            // Every stored measurement is read from the device before filtering, so the exchange
            // does not shrink with the limit.
            var result = GetMeasurements(writer);

            var measurements = new List<TonometerMeasurement>();

            var list = result.Data;

            if (list.Count > 0)
            {
                // The list is reversed in place, so the last measurement read is examined first.
                list.Reverse();

                // For example, maxCnt 2 keeps indexes 0 and 1 and stops at 2, while maxCnt 0 or
                // below sets no count limit.
                for (int i = 0; i < list.Count; i++)
                {
                    // Stops at the first measurement not newer than the limit, or after maxCnt
                    // measurements when maxCnt is above zero.
                    if (DateTimeOffset.Compare(list[i].MeasurementTime, limit) <= 0 || (maxCnt > 0 && i >= maxCnt)) break;

                    measurements.Add(list[i]);
                }
            }
            
            // The error from the full read is passed through even though the list has been
            // filtered.
            return new CommandExecutionResult<List<TonometerMeasurement>>(measurements, result.Error);
        }
    }
}
