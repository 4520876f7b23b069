namespace Jalmebex.Tonometer
{
	/// <summary>
	/// Defines different command execution results.
	/// </summary>
	public enum CommandExecutionStatus : int
	{
		/// <summary>
		/// The tonometer is deactivated.
		/// This means that the tonometer class can't process new commands until it is activated.
		/// </summary>
		DEACTIVATED = 0,

		/// <summary>
		/// The last query was exectued successfull.
		/// </summary>
		SUCCESS,

		/// <summary>
		/// The last query failed.
		/// </summary>
		FAILED
	}
}
