/*
 * Builds and parses Specification 1 frames: a frame is '#', a length byte counting the whole
 * frame, the command byte and then the payload; replies without the '#' header are parsed as bare
 * payload.
 */
using System.Linq;
using System.Text;
using Jalmebex.Commands;
using Jalmebex.Commands.Specification1;
using Xunit;

namespace Jalmebex.Tests.Commands
{
    public class Spec1FramingTests
    {
        [Fact]
        public void CommandFrameCarriesHashLengthCommandAndSpaceSeparatedParameters()
        {
            var frame = new CommandSpec1((byte)'T') { { ParamS1.DT, "2024-01-02 03:04:05" } }.MakeSendBuffer();

            // Length trace: '#', length, 'T', 19 date characters and the trailing space give 23,
            // which is 0x17.
            Assert.Equal("#\u0017T2024-01-02 03:04:05 ", Encoding.ASCII.GetString(frame));
            Assert.Equal(frame.Length, frame[1]);
        }

        [Fact]
        public void ReplyWithHeaderIsParsedFromItsDeclaredLength()
        {
            // Declared length 12 covers '#', the length byte, 'S' and the nine serial characters,
            // so the trailing bytes are ignored.
            var reply = Encoding.ASCII.GetBytes("#\u000CS1234AB567trailing");

            var parsed = CommandSpec1.FromBytes(reply, ParamS1.SN);

            Assert.Equal(CommandErrorCode.NO_ERROR, parsed.ErrorCode);
            Assert.Equal("1234AB567", parsed[ParamS1.SN]);
        }

        [Fact]
        public void ReplyWithoutHeaderIsTakenAsBarePayload()
        {
            var parsed = CommandSpec1.FromBytes(Encoding.ASCII.GetBytes("IOP=15.5 StdL=2 Eye=L 24-01-02 03:04:05"),
                ParamS1.DT, ParamS1.StdL, ParamS1.IOP, ParamS1.Eye, ParamS1.Mode);

            Assert.Equal(CommandErrorCode.NO_ERROR, parsed.ErrorCode);
            Assert.Equal("15.5", parsed[ParamS1.IOP]);
            Assert.Equal("L", parsed[ParamS1.Eye]);
            Assert.Equal("24-01-02 03:04:05", parsed[ParamS1.DT]);
            // A requested parameter absent from the reply reads as null.
            Assert.Null(parsed[ParamS1.Mode]);
        }

        /// <summary>
        /// Empty input or a declared length beyond the received bytes is missing data; a length of
        /// 2 ends before the command byte, and a length of 4 leaves only 'x' as the serial, both
        /// parsing errors.
        /// </summary>
        [Theory]
        [InlineData(new byte[0], CommandErrorCode.MISSING_DATA_ERROR)]
        [InlineData(new byte[] { (byte)'#', 5 }, CommandErrorCode.MISSING_DATA_ERROR)]
        [InlineData(new byte[] { (byte)'#', 9, (byte)'S', (byte)'x' }, CommandErrorCode.MISSING_DATA_ERROR)]
        [InlineData(new byte[] { (byte)'#', 2, (byte)'S', (byte)'x' }, CommandErrorCode.PARSING_ERROR)]
        [InlineData(new byte[] { (byte)'#', 4, (byte)'S', (byte)'x' }, CommandErrorCode.PARSING_ERROR)]
        public void ShortOrBadFramesAreRefused(byte[] reply, CommandErrorCode expected)
        {
            Assert.Equal(expected, CommandSpec1.FromBytes(reply, ParamS1.SN).ErrorCode);
        }

        [Fact]
        public void BinaryChunkIsSentAfterTheCommandByte()
        {
            var frame = new CommandSpec1((byte)'U') { { ParamS1.BINARY, new byte[] { 0, 1, 2 } } }.MakeSendBuffer();

            // Binary bytes follow the command raw, with no trailing space, so the length is 6.
            Assert.Equal(new byte[] { (byte)'#', 6, (byte)'U', 0, 1, 2 }, frame);
        }
    }
}
