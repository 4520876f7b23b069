/*
 * Lists the keys of the second protocol's key/value payloads, used both to build commands and as
 * hints when parsing replies.
 */
namespace Jalmebex.Commands.Specification2
{
	/// <summary>
	/// Represents the Specifaction2's parameters.
	/// </summary>
	public enum ParamS2 : byte
	{
		DT,
		EYE,
		IOP,
		R1,
		R2,
		R3,
		R4,
		R5,
		R6,
		INCL,
		ID,
		STDL,
		FW,
		SN,
		TYPE,
		READ_MEAS,
		STATE,
		CLEAR,
		BINARY,
		MM,
		RENTAL_MODE,
		END,
		HIDE_IOP_RESULTS
	}
}
