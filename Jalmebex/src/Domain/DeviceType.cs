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
		Unsupported,
		MODEL_TA01I,
		MODEL_TAO1I,
		MODEL_TAO1X,
		IC100,
		IC100S,
		JalmeBex700Series,
		JalmeBexDisposablePen
	}
}
