namespace Jalmebex.Domain
{
	/// <summary>
	/// Stores the eyes position.
	/// </summary>
	public enum Eye
	{
		Left,
		Right,
		/// <summary>
		/// Undefined is used when a measurement reply carries no eye value.
		/// </summary>
		Undefined
	}
}
