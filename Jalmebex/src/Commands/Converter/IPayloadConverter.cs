namespace Jalmebex.Commands.Converter
{
	public interface IPayloadConverter
	{
		/// <summary>
		/// Converts a value to the form kept in a command payload.
		/// </summary>
		object ToStoredType(object o);

		/// <summary>
		/// Converts the object containing a string value to a byte array containing the same value.
		/// </summary>
		/// <param name="o">An instance of object that retains a string.</param>
		byte[] ToByteArray(object o);
	}
}
