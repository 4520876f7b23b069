/*
 * Stores and sends payload values as raw byte arrays; any value that is not a byte array becomes
 * null.
 */
namespace Jalmebex.Commands.Converter
{
	public sealed class PayloadConverterBinary : IPayloadConverter
	{
		public byte[] ToByteArray(object o)
		{
			return o as byte[];
		}

		public object ToStoredType(object o)
		{
			return o as byte[];
		}
	}
}
