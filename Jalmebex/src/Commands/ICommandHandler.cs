using System.Collections.Generic;
using Jalmebex.Connections.Connection;
using Jalmebex.Domain;

namespace Jalmebex.Commands
{
	#region Interface

	/// <summary>
	/// Protocol-specific operations; every method blocks on the given connection until a reply
	/// arrives.
	/// </summary>
	public interface ICommandHandler
	{
		/// <summary>
		/// Sends the command to update the device software (aka force update / update bootloader)
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="softwareData">Software data to be flashed on the device.</param>
		CommandExecutionResult UpdateDeviceSoftware(IConnectionIO writer, byte[] softwareData);

		/// <summary>
		/// Gets the measurement.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult<List<TonometerMeasurement>> GetMeasurements(IConnectionIO writer);

		/// <summary>
		/// Gets the measurements until.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="limit">The limit.</param>
		/// <param name="maxCnt">The maximum count.</param>
		CommandExecutionResult<List<TonometerMeasurement>> GetMeasurementsUntil(IConnectionIO writer, System.DateTimeOffset limit, int maxCnt = -1);

		/// <summary>
		/// Sets the device datetime.
		/// </summary>
		/// <param name="writer">The writer.</param>
		/// <param name="newDateTime">The new date time.</param>
		/// <param name="formatter">The formatter.</param>
		CommandExecutionResult SetDeviceDateTime(IConnectionIO writer, System.DateTime newDateTime, string formatter = null);

		/// <summary>
		/// Gets the device datetime.
		/// </summary>
		/// <param name="writer">The writer.</param>

		CommandExecutionResult<System.DateTimeOffset> GetDeviceDateTime(IConnectionIO writer);

		/// <summary>
		/// Gets the software version.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult<string> GetSoftwareVersion(IConnectionIO writer);

		/// <summary>
		/// Gets the device type.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult<string> GetDeviceType(IConnectionIO writer);

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult<string> GetSerialNumber(IConnectionIO writer);

		/// <summary>
		/// Clears the measurements.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult ClearMeasurements(IConnectionIO writer);

		/// <summary>
		/// Resets the device.
		/// </summary>
		/// <param name="writer">The writer.</param>
		CommandExecutionResult ResetDevice(IConnectionIO writer);

		/// <summary>
		/// Gets the max payload size.
		/// </summary>
		/// <param name="writer">The writer.</param>
		int GetMaxPayloadSize(IConnectionIO writer);
		
		/// <summary>
		/// Returns an empty dictionary when the device reports an error.
		/// </summary>
		CommandExecutionResult<Dictionary<string, string>> GetDeviceInfo(IConnectionIO writer);
		
		CommandExecutionResult<Dictionary<string, string>> ReadRentalMode(IConnectionIO writer);
		
		/// <summary>
		/// The end time is only used when trueFalse is true.
		/// </summary>
		CommandExecutionResult SetRentalMode(IConnectionIO writer, bool trueFalse, System.DateTime rentalEndTime);
		
		CommandExecutionResult<Dictionary<string, string>> ReadHideMode(IConnectionIO writer);
		
		CommandExecutionResult SetHideMode(IConnectionIO writer, bool trueFalse);
	}

	#endregion
}
