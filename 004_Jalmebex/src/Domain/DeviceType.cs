namespace Jalmebex.Domain
{
	/// <summary>
	/// List of supported devices.
	/// </summary>
	public enum DeviceType
	{
		/// <summary>
		/// None is the default value 0.
		/// </summary>
		None,
		JalmebexOne,
		JalmebexPro,
		JalmebexHome,
		TA031,
		TA023,
		Unsupported
	}
}
