namespace Jalmebex.Commands
{
	public enum CommandErrorCode : int
	{
		/// <summary>
		/// Only NO_ERROR is 0.
		/// </summary>
		NO_ERROR = 0,
		PARSING_ERROR,
		MISSING_DATA_ERROR,
		MISSING_HEADER_ERROR,
		PACKET_HEADER_FLAGS_ERROR,
		NOT_SUPPORTED
	}
}
