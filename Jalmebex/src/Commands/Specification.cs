namespace Jalmebex.Commands
{
	/// <summary>
	/// Stores the protocol version.
	/// </summary>
	public enum Specification : byte
	{
		/// <summary>
		/// Values are explicit and must not change.
		/// </summary>
		S1 = 1,
		S2 = 2
	}
}
