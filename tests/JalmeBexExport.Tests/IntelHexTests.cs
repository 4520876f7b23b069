/*
 * Decodes a small Intel HEX text: a segment record (type 02, value times 16) puts data at 0x10, a
 * linear record (type 04, value shifted 16 bits) at 0x10000, gaps read 0xFF, and records after
 * end-of-file are ignored.
 */
using System.Linq;
using Jalmebex.Extensions;
using Xunit;

namespace JalmeBexExport.Tests
{
    public class IntelHexTests
    {
        [Fact]
        public void RecordsLandAtTheirSegmentOrLinearAddressGapsAreErasedAndNothingAfterTheEndCounts()
        {
            var hex = ":0100000055AA\r\n:020000020001FB\r\n:020000000102FB\r\n:020000040001F9\r\n:0100000003FC\r\n:00000001FF\r\n:0100000055AA\r\n";

            var image = hex.I32HexToBin();

            Assert.Equal(0x10001, image.Length);
            Assert.Equal(new byte[] { 0x55, 0xFF }, image.Take(2));
            Assert.Equal(new byte[] { 0xFF, 1, 2, 0xFF }, image.Skip(0x0F).Take(4));
            Assert.Equal(3, image[0x10000]);
        }
    }
}
