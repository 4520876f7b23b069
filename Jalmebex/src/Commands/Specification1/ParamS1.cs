namespace Jalmebex.Commands.Specification1
{
	/// <summary>
	/// Defines all parameters of the first specification.
	/// </summary>
	public enum ParamS1 : byte
	{
		/// <summary>
		/// Order defines the underlying byte values.
		/// </summary>
		DT,
		Eye,
		IOP,
		Mode,
		StdL,
		ACK,
		NACK,
		sOK,
		qOK,
		fOK,
		FW,
		SN,
		EOD,
		BINARY
	}
}
