/*
 * Carries out the device commands of the second protocol. Each method builds a CommandSpec2 from a
 * numeric command id and key/value parameters, and sends its bytes with
 * SendDataAndWaitMultipleResponses. It then parses the reply with CommandSpec2.FromBytes, passing
 * header-flag hints and the keys it expects, and hands back the reply's error code in a
 * CommandExecutionResult. Commands that change state require CTRL_STATUS and NACK_ACK reply flags,
 * while the id 1 info queries skip flag checks. Measurements are read one index at a time through
 * GetMeasurement, which both list methods loop over with one retry on an empty reply. Software
 * updates are sent as PREPARE, then chunked binary frames, then FINALIZE.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jalmebex.Connections.Connection;
using Jalmebex.Domain;

namespace Jalmebex.Commands.Specification2
{
	public class CommandHandlerSpec2 : ICommandHandler
	{
		/// <summary>
		/// One inspector instance is reused for every SendDataAndWaitMultipleResponses call in this
		/// class.
		/// </summary>
		private IndexDataLengthInspector _lengthChecker = new IndexDataLengthInspector(1, 2, false);

		/// <summary>
		/// Calculates the maximal payload size.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public int GetMaxPayloadSize(IConnectionIO writer)
		{
			// The writer's buffer less the 6-byte header; a BufferSize of 64 leaves 58 bytes.
			return (int) (writer.BufferSize - CommandSpec2.HEADER_SIZE);
		}

		/// <summary>
		/// Sends the "Clear Measurements" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult ClearMeasurements(IConnectionIO writer)
		{
			// Id 21845 is the same one GetMeasurement uses; here the CLEAR key with value ALL
			// selects clearing.
			var command = new CommandSpec2(21845, Flag.NO_VALIDATION);
			command.Add(ParamS2.CLEAR, "ALL");
			// Success needs every reply frame's flags to contain both CTRL_STATUS and NACK_ACK;
			// otherwise FromBytes gives PACKET_HEADER_FLAGS_ERROR, or MISSING_HEADER_ERROR when no
			// whole frame arrived.
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(
				command.MakeSendBuffer(), _lengthChecker), Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Get Device Datetime" command.
		/// </summary>
		/// <param name="writer">The writer</param>
		public CommandExecutionResult<DateTimeOffset> GetDeviceDateTime(IConnectionIO writer)
		{
			// Id 3 with no parameters reads the clock; SetDeviceDateTime sends the same id with a
			// DT value.
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(
				new CommandSpec2(3).MakeSendBuffer(), _lengthChecker), Flag.CTRL_STATUS | Flag.NACK_ACK, ParamS2.DT);
			var result = DateTimeOffset.MinValue;
			// TryParse uses the current culture and, for text without an offset, the local offset.
			// On failure result becomes MinValue and PARSING_ERROR replaces NO_ERROR; a failed
			// reply returns MinValue with its own code.
			if (response.ErrorCode == CommandErrorCode.NO_ERROR &&
			    !DateTimeOffset.TryParse(response[ParamS2.DT] as string,
				    out result)) return new CommandExecutionResult<DateTimeOffset>(result, CommandErrorCode.PARSING_ERROR);
			return new CommandExecutionResult<DateTimeOffset>(result, response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Get Device Info" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<Dictionary<string, string>> GetDeviceInfo(IConnectionIO writer)
		{
			var ret = new Dictionary<string, string>();
			// Id 1 returns type, serial and firmware together; NO_VALIDATION skips the flag check,
			// so only framing or parsing can fail it.
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(1).MakeSendBuffer(),
					_lengthChecker), Flag.NO_VALIDATION, ParamS2.TYPE, ParamS2.SN, ParamS2.FW);
			// On any error the dictionary comes back empty.
			if (response.ErrorCode == CommandErrorCode.NO_ERROR)
			{
				ret["firmware"] = response[ParamS2.FW] as string;
				ret["serial"] = response[ParamS2.SN] as string;
				ret["model"] = response[ParamS2.TYPE] as string;
			}
			return new CommandExecutionResult<Dictionary<string, string>>(ret, response.ErrorCode);
		}


		/// <summary>
		/// Sends the "Get Rental Mode" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<Dictionary<string, string>> ReadRentalMode(IConnectionIO writer)
		{
			var ret = new Dictionary<string, string>();
			// Id 21857 without parameters reads the rental state; SetRentalMode sends the same id
			// with RENTAL_MODE set.
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(21857).MakeSendBuffer(), _lengthChecker),
					Flag.CTRL_STATUS | Flag.NACK_ACK, ParamS2.RENTAL_MODE, ParamS2.END);
			if (response.ErrorCode == CommandErrorCode.NO_ERROR)
			{
				ret["rentalMode"] = response[ParamS2.RENTAL_MODE] as string;
				ret["rentalEnd"] = response[ParamS2.END] as string;
			}
			return new CommandExecutionResult<Dictionary<string, string>>(ret, response.ErrorCode);
		}
		
		/// <summary>
		/// Sends the "Set Rental Mode" command.
		/// </summary>
		public CommandExecutionResult SetRentalMode(IConnectionIO writer, bool trueFalse, DateTime rentalEndTime)
		{
			string rentalEnd = rentalEndTime.ToString("yyyy'-'MM'-'ddTHH':'mm':'ss");
			byte[] responsePayload = null;
			// ON sends RENTAL_MODE plus END; OFF sends only RENTAL_MODE, so rentalEndTime is
			// ignored then.
			if (trueFalse)
			{
				var command = new CommandSpec2(21857, Flag.NO_VALIDATION);
				command.Add(ParamS2.RENTAL_MODE, "ON");
				command.Add(ParamS2.END, rentalEnd);
				responsePayload = writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker);
			}
			else
			{
				var command = new CommandSpec2(21857, Flag.NO_VALIDATION);
				command.Add(ParamS2.RENTAL_MODE, "OFF");
				responsePayload = writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker);
			}
			var response = CommandSpec2.FromBytes(responsePayload, Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}
		
		/// <summary>
		/// Sends the "Get Hide Mode" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<Dictionary<string, string>> ReadHideMode(IConnectionIO writer)
		{
			Dictionary<string, string> ret = new Dictionary<string, string>();
			// Id 21856 without parameters reads; SetHideMode sends the same id with
			// HIDE_IOP_RESULTS.
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(21856).MakeSendBuffer(), _lengthChecker),
				Flag.CTRL_STATUS | Flag.NACK_ACK, ParamS2.HIDE_IOP_RESULTS);
			if (response.ErrorCode == CommandErrorCode.NO_ERROR)
			{
				ret["hideMode"] = response[ParamS2.HIDE_IOP_RESULTS] as string;
			}
			return new CommandExecutionResult<Dictionary<string, string>>(ret, response.ErrorCode);
		}
		
		/// <summary>
		/// Sends the "Set Hide Mode" command.
		/// </summary>
		public CommandExecutionResult SetHideMode(IConnectionIO writer, bool trueFalse)
		{
			var command = new CommandSpec2(21856, Flag.NO_VALIDATION);
			command.Add(ParamS2.HIDE_IOP_RESULTS, trueFalse ? "ON" : "OFF");
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker),
					Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Get Device Info" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<string> GetDeviceType(IConnectionIO writer)
		{
			// Same id 1 request as GetDeviceInfo keeping only TYPE; the value is read whether or
			// not the reply succeeded, so check the error code.
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(1).MakeSendBuffer(),
					_lengthChecker), Flag.NO_VALIDATION, ParamS2.TYPE);
			return new CommandExecutionResult<string>(response[ParamS2.TYPE] as string, response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Get Measurement" command.
		/// Each command iterates one measurement.
		/// </summary>
		/// <param name="writer">The writer</param>
		/// <returns></returns>
		public CommandExecutionResult<List<TonometerMeasurement>> GetMeasurements(IConnectionIO writer)
		{
			var meas = new List<TonometerMeasurement>();
			bool end = false, error = false;
			uint i = 0;
			uint max = 100;
			int index = 0;
			CommandErrorCode errorCode = CommandErrorCode.NO_ERROR;
			int noOfErrors = 0;
			// Reads indices 0, 1, 2 and on until end of data or 100 stored measurements; i counts
			// only stored ones, so skipped reads don't use up the cap.
			while (!end && i < max)
			{
				// error belongs to the previous read; decrementing index re-requests it. Example:
				// index 4 returns nothing, index (now 5) drops to 4 and 4 is asked again.
				if (error)
				{
					noOfErrors++;
					index--;
				}
				else
				{
					noOfErrors = 0;
				}
				// A second empty reply in a row discards all readings and stops, returning the
				// MISSING_HEADER_ERROR an empty reply produces.
				if (noOfErrors > 1)
				{
					meas = new List<TonometerMeasurement>();
					break;
				}
				var m = GetMeasurement(writer, ref end, ref error, ref errorCode, index++);
				// The end-of-data read returns null, and readings with non-positive Pressure are
				// dropped; neither is stored or counted.
				if (m == null || m.Pressure <= 0) continue;
				meas.Add(m);
				i++;
			}
			return new CommandExecutionResult<List<TonometerMeasurement>>(meas, errorCode);
		}

		/// <summary>
		/// Sends the "Get Serial Number" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<string> GetSerialNumber(IConnectionIO writer)
		{
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(1).MakeSendBuffer(),
					_lengthChecker), Flag.NO_VALIDATION, ParamS2.SN);
			return new CommandExecutionResult<string>(response[ParamS2.SN] as string, response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Get Software Version" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		public CommandExecutionResult<string> GetSoftwareVersion(IConnectionIO writer)
		{
			var response = CommandSpec2.FromBytes(
				writer.SendDataAndWaitMultipleResponses(new CommandSpec2(1).MakeSendBuffer(),
					_lengthChecker), Flag.NO_VALIDATION, ParamS2.FW);
			return new CommandExecutionResult<string>(response[ParamS2.FW] as string, response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Reset Device" command.
		/// </summary>
		/// <param name="writer">The writer</param>
		public CommandExecutionResult ResetDevice(IConnectionIO writer)
		{
			// Id 2 with no parameters; success needs the CTRL_STATUS and NACK_ACK reply flags.
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(
				new CommandSpec2(2).MakeSendBuffer(), _lengthChecker), Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}

		/// <summary>
		/// Sends the "Set Device Datetime" command.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="newDateTime">The new date time.</param>
		/// <param name="formatter">The formatter.</param>
		public CommandExecutionResult SetDeviceDateTime(IConnectionIO writer, DateTime newDateTime,
			string formatter = null)
		{
			// A null formatter falls back to seconds precision with no offset; ToString applies
			// the current culture to the format.
			formatter = formatter != null ? formatter : "yyyy'-'MM'-'ddTHH':'mm':'ss";
			var command = new CommandSpec2(3, Flag.NO_VALIDATION);
			command.Add(ParamS2.DT, newDateTime.ToString(formatter));
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker), Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}

		/// <summary>
		/// Sends the command to update the device software (aka force update / update bootloader)
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="softwareData">Software data to be flashed on the device.</param>
		public CommandExecutionResult UpdateDeviceSoftware(IConnectionIO writer, byte[] softwareData)
		{
			// PREPARE must succeed before any data is sent, or its error is returned at once.
			var command = new CommandSpec2(21846);
			command.Add(ParamS2.STATE, "PREPARE");
			var response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker),
				Flag.CTRL_STATUS | Flag.NACK_ACK);
			if (response.ErrorCode != CommandErrorCode.NO_ERROR)
			{
				return new CommandExecutionResult(response.ErrorCode);
			}
			// Each chunk fills one buffer less the header: BufferSize 64 and 150 bytes give chunks
			// of 58, 58 and 34. Empty softwareData goes straight from PREPARE to FINALIZE.
			var chunkSize = (int)(writer.BufferSize - CommandSpec2.HEADER_SIZE);
			var dataDone = 0;
			while (dataDone < softwareData.Length)
			{
				var forwardData =
					new byte[dataDone + chunkSize > softwareData.Length ? softwareData.Length - dataDone : chunkSize];
				Array.ConstrainedCopy(softwareData, dataDone, forwardData, 0, forwardData.Length);
				dataDone += forwardData.Length;
				// Data frames are marked PARTIAL and ASCII_BINARY; the first failed
				// acknowledgement ends the update without FINALIZE.
				command = new CommandSpec2(21846, Flag.PARTIAL | Flag.ASCII_BINARY);
				command.Add(ParamS2.BINARY, forwardData);
				response = CommandSpec2.FromBytes(
					writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker),
					Flag.CTRL_STATUS | Flag.NACK_ACK);
				if (response.ErrorCode != CommandErrorCode.NO_ERROR)
				{
					return new CommandExecutionResult(response.ErrorCode);
				}
			}
			// FINALIZE goes out only after every chunk was acknowledged, and its reply code is the
			// result.
			command = new CommandSpec2(21846);
			command.Add(ParamS2.STATE, "FINALIZE");
			response = CommandSpec2.FromBytes(writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker),
				Flag.CTRL_STATUS | Flag.NACK_ACK);
			return new CommandExecutionResult(response.ErrorCode);
		}

		/// <summary>
		/// Gets the measurement until date or until max count.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="limit">The limit date.</param>
		/// <param name="maxCnt">How much measurements should be read.</param>
		public CommandExecutionResult<List<TonometerMeasurement>> GetMeasurementsUntil(IConnectionIO writer, DateTimeOffset limit,
			int maxCnt)
		{
			var meas = new List<TonometerMeasurement>();
			CommandErrorCode errorCode = CommandErrorCode.NO_ERROR;
			bool end = false, error = false;
			var index = 0;
			int noOfErrors = 0;
			// No 100-item cap here; the loop ends on end of data, the date limit, maxCnt, or two
			// empty replies in a row.
			while (true)
			{
				var m = GetMeasurement(writer, ref end, ref error, ref errorCode, index++);
				// error is checked right after its read; decrementing index re-requests the same
				// index, and a second consecutive empty reply abandons the list with
				// MISSING_DATA_ERROR.
				if (error)
				{
					noOfErrors++;
					index--;
				}
				else
				{
					noOfErrors = 0;
				}
				if (noOfErrors > 1)
				{
					return new CommandExecutionResult<List<TonometerMeasurement>>(new List<TonometerMeasurement>(), CommandErrorCode.MISSING_DATA_ERROR);
				}
				if (end) break;
				// Stops at the first measurement not newer than limit; that measurement is not
				// included.
				if (m != null && DateTimeOffset.Compare(m.MeasurementTime, limit) <= 0)
					break;
				// maxCnt of zero or less means no limit. The check follows the next read, which is
				// dropped: with maxCnt 2, indices 0 and 1 are stored and index 2 is read but not
				// stored.
				if (maxCnt > 0 && meas.Count >= maxCnt) break;
				// A null here is a non-empty reply that failed to parse; it is skipped and the
				// next index read.
				if (m != null)
					meas.Add(m);
			}
			return new CommandExecutionResult<List<TonometerMeasurement>>(meas, errorCode);
		}

		private static DateTimeOffset ParseIso8601(string iso8601String)
		{
			// Accepts seconds precision with a numeric offset such as +02:00 or with none, which
			// takes the local offset; other text throws FormatException, which GetMeasurement does
			// not catch.
			return DateTimeOffset.ParseExact(iso8601String, new[] { "yyyy-MM-dd'T'HH:mm:sszzz" , "yyyy-MM-dd'T'HH:mm:ss"}, CultureInfo.InvariantCulture,
				DateTimeStyles.None);
		}

		/// <summary>
		/// Reads one index with id 21845 and READ_MEAS. It sets error on an empty reply, end on an
		/// end-of-data reply, and errorCode from the last parse. It returns null at end of data or
		/// on a failed parse.
		/// </summary>
		private TonometerMeasurement GetMeasurement(IConnectionIO writer, ref bool end, ref bool error,
			ref CommandErrorCode errorCode, int index = 0)
		{
			var command = new CommandSpec2(21845, Flag.NO_VALIDATION);
			command.Add(ParamS2.READ_MEAS, index);
			var payload = writer.SendDataAndWaitMultipleResponses(command.MakeSendBuffer(), _lengthChecker);
			error = payload.Length == 0;
			// Only a reply whose every frame carries CTRL_STATUS, NACK_ACK and EOD yields NO_ERROR
			// here, so NO_ERROR means end of data, not success.
			var response = CommandSpec2.FromBytes(payload, Flag.CTRL_STATUS | Flag.NACK_ACK | Flag.EOD);
			errorCode = response.ErrorCode;
			end = errorCode == CommandErrorCode.NO_ERROR;
			if (end)
			{
				return null;
			}
			// Otherwise the same bytes are parsed again without flag checks as a measurement
			// record, and errorCode takes this second result.
			response = CommandSpec2.FromBytes(payload, Flag.NO_VALIDATION, ParamS2.STDL, ParamS2.IOP,
				ParamS2.EYE, ParamS2.DT, ParamS2.INCL, ParamS2.R1, ParamS2.R2,
				ParamS2.R3, ParamS2.R4, ParamS2.R5, ParamS2.R6, ParamS2.ID, ParamS2.MM);
			errorCode = response.ErrorCode;
			if (errorCode == CommandErrorCode.NO_ERROR)
			{
				var time = ParseIso8601(response[ParamS2.DT].ToString());
				var id = response[ParamS2.ID] == null ? 0 : Convert.ToInt32(response[ParamS2.ID]);
				// Eye is Right for OD or RIGHT, Left for any other non-null value, Undefined when
				// null; a null ID becomes 0 and MM is true only for YES.
				TonometerMeasurement m = new TonometerMeasurement(
					id,
					time,
					response[ParamS2.EYE] != null ? ((response[ParamS2.EYE].Equals("OD") || response[ParamS2.EYE].Equals("RIGHT")) ? Eye.Right : Eye.Left) : Eye.Undefined,
					Convert.ToSingle(response[ParamS2.IOP], CultureInfo.InvariantCulture),
					Convert.ToInt32(response[ParamS2.STDL]),
					Convert.ToInt32(response[ParamS2.INCL]),
					new List<float>
					{
						Convert.ToSingle(response[ParamS2.R1], CultureInfo.InvariantCulture),
						Convert.ToSingle(response[ParamS2.R2], CultureInfo.InvariantCulture),
						Convert.ToSingle(response[ParamS2.R3], CultureInfo.InvariantCulture),
						Convert.ToSingle(response[ParamS2.R4], CultureInfo.InvariantCulture),
						Convert.ToSingle(response[ParamS2.R5], CultureInfo.InvariantCulture),
						Convert.ToSingle(response[ParamS2.R6], CultureInfo.InvariantCulture)
					},
					response[ParamS2.MM] != null && response[ParamS2.MM].Equals("YES") ? true : false
					);
				return m;
			}
			return null;
		}
	}
}
