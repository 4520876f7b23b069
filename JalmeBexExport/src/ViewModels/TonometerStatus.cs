namespace Jalmebex.ViewModels {
	/// <summary>
	/// Connection status of a listed tonometer; VOID before any.
	/// </summary>
	public enum TonometerStatus {
		VOID,
		TONOMETER_PAIRING,
		TONOMETER_CONNECTING,
		TONOMETER_CONNECTED,
		TONOMETER_DISCONNECTED,
		TONOMETER_UNPAIRING,
		TONOMETER_UNPAIRED
	}
}
