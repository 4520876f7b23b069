using System;

namespace Jalmebex.Commands.Specification2
{
	/// <summary>
	/// Represents the Specifaction2's flags.
	/// </summary>
	[Flags]
	public enum Flag : byte
	{
		/// <summary>
		/// Zero is also used as "no flag check" when parsing.
		/// </summary>
		NO_VALIDATION = 0,
		CTRL_STATUS = 1,
		PARTIAL = 2,
		ASCII_BINARY = 4,
		CRC = 8,
		NACK_ACK = 16,
		EOD = 32
	}
}
