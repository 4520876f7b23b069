/*
 * Checks the framing of specification-2 commands, where each frame is a six-byte header followed
 * by ASCII "KEY=value;" pairs. The header holds '#', a two-byte little-endian length that counts
 * the header, a flags byte and two command-id bytes. Frame builds such replies by hand. FromBytes
 * must join them, check their flags and parse them, and IndexDataLengthInspector must measure them
 * while bytes are still arriving.
 */
using System.Collections.Generic;
using System.Text;
using Jalmebex.Commands;
using Jalmebex.Commands.Specification2;
using Jalmebex.Connections.Connection;
using Xunit;

namespace Jalmebex.Tests.Commands
{
    public class Spec2FramingTests
    {
        private static byte[] Frame(Flag flags, string payload)
        {
            var p = Encoding.ASCII.GetBytes(payload);
            // Only the low length byte is set, so payloads built here must stay under 250 bytes;
            // "A" gives a length of 7.
            var frame = new List<byte> { (byte)'#', (byte)(6 + p.Length), 0, (byte)flags, 0x55, 0x55 };
            frame.AddRange(p);
            return frame.ToArray();
        }

        [Fact]
        public void CommandFrameCarriesLengthFlagsCommandIdAndKeyValues()
        {
            // 21845 is 0x5555, which shows up as the two id bytes 0x55, 0x55 in the header.
            var command = new CommandSpec2(21845, Flag.NO_VALIDATION);
            command.Add(ParamS2.READ_MEAS, 3);

            var frame = command.MakeSendBuffer();

            // "READ_MEAS=3;" is 12 bytes, so the length is 6 + 12 = 18, with a zero high byte, and
            // the flags byte is 0.
            Assert.Equal(new byte[] { (byte)'#', 18, 0, 0, 0x55, 0x55 }, new List<byte>(frame).GetRange(0, 6).ToArray());
            Assert.Equal("READ_MEAS=3;", Encoding.ASCII.GetString(frame, 6, frame.Length - 6));
            // "END=" plus 236 characters and ";" brings the payload to 253 bytes and the frame to
            // 259, more than one byte can hold, so the length needs its high byte: 259 = 3 | 1 <<
            // 8.
            command.Add(ParamS2.END, new string('1', 236));
            frame = command.MakeSendBuffer();
            Assert.Equal(frame.Length, frame[1] | frame[2] << 8);
        }

        [Fact]
        public void PartialFramesAreJoinedIntoOnePayload()
        {
            // PARTIAL marks a frame that continues in the next one; the split falls inside "EYE",
            // so the pairs can only be read after joining.
            var reply = new List<byte>(Frame(Flag.PARTIAL, "IOP=15.5;STDL=2;EY"));
            reply.AddRange(Frame(0, "E=OD;DT=2024-01-02T03:04:05;"));

            var parsed = CommandSpec2.FromBytes(reply.ToArray(), Flag.NO_VALIDATION, ParamS2.IOP, ParamS2.EYE, ParamS2.DT, ParamS2.ID);

            Assert.Equal(CommandErrorCode.NO_ERROR, parsed.ErrorCode);
            Assert.Equal("OD", parsed[ParamS2.EYE]);
            Assert.Equal("2024-01-02T03:04:05", parsed[ParamS2.DT]);
            // ID appears in neither frame, so its lookup gives null.
            Assert.Null(parsed[ParamS2.ID]);
        }

        [Fact]
        public void FlagsAreChecked()
        {
            var twoWhole = new List<byte>(Frame(0, "A"));
            twoWhole.AddRange(Frame(0, "B"));

            // Two frames can't form one reply when the first lacks PARTIAL.
            Assert.Equal(CommandErrorCode.PACKET_HEADER_FLAGS_ERROR, CommandSpec2.FromBytes(twoWhole.ToArray(), Flag.NO_VALIDATION).ErrorCode);
            // Every expected flag must be present, so CTRL_STATUS alone fails when NACK_ACK is
            // also expected.
            Assert.Equal(CommandErrorCode.PACKET_HEADER_FLAGS_ERROR,
                CommandSpec2.FromBytes(Frame(Flag.CTRL_STATUS, ""), Flag.CTRL_STATUS | Flag.NACK_ACK).ErrorCode);
            Assert.Equal(CommandErrorCode.NO_ERROR,
                CommandSpec2.FromBytes(Frame(Flag.CTRL_STATUS | Flag.NACK_ACK, ""), Flag.CTRL_STATUS | Flag.NACK_ACK).ErrorCode);
            // Each frame of a chain carries the expected flags, and all but the last also carry
            // PARTIAL.
            var twoAcked = new List<byte>(Frame(Flag.CTRL_STATUS | Flag.NACK_ACK | Flag.PARTIAL, "A=1;"));
            twoAcked.AddRange(Frame(Flag.CTRL_STATUS | Flag.NACK_ACK, "B=2;"));
            Assert.Equal(CommandErrorCode.NO_ERROR, CommandSpec2.FromBytes(twoAcked.ToArray(), Flag.CTRL_STATUS | Flag.NACK_ACK).ErrorCode);
        }

        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { (byte)'#', 9, 0, 0, 0x55, 0x55 })]
        [InlineData(new byte[] { (byte)'#', 3, 0, 0, 0x55, 0x55 })]
        public void ReplyWithoutACompleteFrameHasNoHeader(byte[] reply)
        {
            // The cases are empty input, a header declaring 9 bytes with only 6 present, and a
            // declared length of 3, shorter than the header itself.
            Assert.Equal(CommandErrorCode.MISSING_HEADER_ERROR, CommandSpec2.FromBytes(reply, Flag.NO_VALIDATION).ErrorCode);
        }

        [Fact]
        public void MissingRequiredParameterIsAParsingError()
        {
            // DT is required, but only IOP is sent.
            Assert.Equal(CommandErrorCode.PARSING_ERROR, CommandSpec2.FromBytes(Frame(0, "IOP=15;"), Flag.NO_VALIDATION, ParamS2.DT).ErrorCode);
        }

        [Theory]
        [InlineData(new byte[] { (byte)'#', 10 }, 2)]
        [InlineData(new byte[] { (byte)'#', 10, 0, 0, 1, 2 }, 4)]
        [InlineData(new byte[] { (byte)'#', 6, 0, 0, 1, 2 }, 0)]
        [InlineData(new byte[] { (byte)'#', 6, 0, (byte)Flag.PARTIAL, 1, 2 }, 4)]
        [InlineData(new byte[] { (byte)'#', 6, 0, (byte)Flag.PARTIAL, 1, 2, (byte)'#', 7, 0, 0, 1, 2 }, 1)]
        public void LengthInspectorTellsWhatAReplyStillNeeds(byte[] read, int needed)
        {
            // A 6-byte header declaring 10 needs 4 more bytes, and one declaring 6 needs none. A
            // complete frame flagged PARTIAL still asks for more. After it, a second header
            // declaring 7 with 6 bytes read needs 1.
            Assert.Equal(needed, new IndexDataLengthInspector(1, 2, false).GetReadLength(read));
        }
    }
}
