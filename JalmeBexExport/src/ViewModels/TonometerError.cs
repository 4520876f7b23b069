namespace Jalmebex.ViewModels {
	/// <summary>
	/// Result of an action on a TonometerDevice.
	/// </summary>
	public enum TonometerError {
		TONOMETER_NO_ERROR,
		TONOMETER_DEACTIVATED_DURING_OPERATION,
		TONOMETER_COMMAND_FAILED,
		TONOMETER_NO_NEW_MEASUREMENTS,
		TONOMETER_SERIAL_IS_NULL,
		TONOMETER_SOFTWARE_IS_NULL,
		TONOMETER_MODEL_IS_NULL
	}
}
