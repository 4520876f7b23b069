namespace Jalmebex.Domain
{
	/// <summary>
	/// Stores the devices attitude if it's supported.
	/// </summary>
	public enum DeviceAttitude
	{
		/// <summary>
		/// Undefined is the default value.
		/// </summary>
		Undefined,
		Horizontal,
		Vertical
	}
}
