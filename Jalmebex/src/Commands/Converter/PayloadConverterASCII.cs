/*
 * Keeps payload values as strings: strings pass through unchanged, other values are formatted with
 * the invariant culture, and strings are sent as ASCII bytes.
 */
using System.Globalization;
using System.Text;

namespace Jalmebex.Commands.Converter
{
	public sealed class PayloadConverterASCII : IPayloadConverter
	{
		public byte[] ToByteArray(object o)
		{
			return Encoding.ASCII.GetBytes(o as string);
		}

		public object ToStoredType(object o)
		{
			if (o is string)
			{
				return o as string;
			}
			return ((System.IFormattable) o).ToString(null, CultureInfo.InvariantCulture);
		}
	}
}
