/*
 * Checks CommandPayload: once parameters of one kind are set, a parameter of the other kind is
 * refused, and key-value parameters serialize in insertion order with their names and
 * culture-independent numbers.
 */
using Jalmebex.Commands;
using Jalmebex.Commands.Specification1;
using Jalmebex.Commands.Specification2;
using Xunit;

namespace Jalmebex.Tests.Commands
{
    public class PayloadTests
    {
        [Fact]
        public void AsciiAndBinaryParametersDoNotMix()
        {
            var payload = new CommandPayload();
            payload[ParamS2.IOP] = 15.5f;

            Assert.Throws<CommandParsingException>(() => payload[ParamS2.BINARY] = new byte[] { 1 });
            // The constructor refuses the same mix when given an ASCII and a binary parameter
            // together.
            Assert.Throws<CommandParsingException>(() => new CommandPayload(new byte[] { 1 }, new System.Enum[] { ParamS1.SN, ParamS1.BINARY }));
        }

        [Fact]
        public void KeyValueParametersAreWrittenWithTheirNamesAndInvariantNumbers()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // fi-FI writes decimals with a comma, so the expected 15.5 shows numbers are formatted
            // invariantly.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fi-FI");
            try
            {
                var payload = new CommandPayload();
                payload[ParamS2.IOP] = 15.5f;
                payload[ParamS2.HIDE_IOP_RESULTS] = "ON";

                Assert.Equal("IOP=15.5;HIDE_IOP_RESULTS=ON;", System.Text.Encoding.ASCII.GetString(payload.ToByteArray(";")));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
