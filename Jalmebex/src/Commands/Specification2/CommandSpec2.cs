using System.Collections.Generic;

namespace Jalmebex.Commands.Specification2
{
	/// <summary>
	/// Frames are a 4-byte header, a 2-byte command id and a semicolon-separated key/value payload.
	/// </summary>
	public sealed class CommandSpec2 : CommandBase
	{
		public static uint HEADER_SIZE
		{
			// Counts the 4 header bytes and the 2 command id bytes.
			get { return 6; }
		}

		private CommandFlags _flags;
		private byte[] _command;

		public CommandSpec2(CommandErrorCode error) : this(0, new CommandFlags((Flag) 0), new CommandPayload())
		{
			ErrorCode = error;
		}

		public CommandSpec2(ushort command) : this(command, new CommandFlags((Flag) 0), new CommandPayload())
		{
		}

		public CommandSpec2(ushort command, Flag flags) : this(command, new CommandFlags(flags), new CommandPayload())
		{
		}

		public CommandSpec2(ushort command, CommandFlags flags, CommandPayload payload) : base(payload)
		{
			// BitConverter follows machine byte order, which on little-endian hosts matches the
			// LSB-first command id layout.
			_command = System.BitConverter.GetBytes(command);
			_flags = flags;
		}

		public static CommandSpec2 FromBytes(byte[] bytes, Flag fHints, params System.Enum[] hints)
		{
			List<byte[]> headers = new List<byte[]>(),
				payloads = new List<byte[]>();
			// Replies may consist of several frames; only the complete ones are parsed.
			int found = Divide(bytes, ref headers, ref payloads);
			if (found == 0)
				return new CommandSpec2(CommandErrorCode.MISSING_HEADER_ERROR);
			CommandFlags flags = null;
			for (int i = 0; i < found; i++)
			{
				flags = new CommandFlags((Flag) headers[i][3]);
				// Every frame except the last must carry the PARTIAL flag.
				if (!flags[Flag.PARTIAL] && i != found - 1)
				{
					return new CommandSpec2(CommandErrorCode.PACKET_HEADER_FLAGS_ERROR);
				}
				// A non-zero hint must be contained in the frame flags; PARTIAL and other flags may
				// be set beside it.
				if (fHints != Flag.NO_VALIDATION && !flags[fHints])
				{
					return new CommandSpec2(CommandErrorCode.PACKET_HEADER_FLAGS_ERROR);
				}
			}
			try
			{
				var payload = new CommandPayload(ExtensionMethods.CombineByteArrays(payloads), hints);
				// The flags of the last frame are kept for the combined result.
				return new CommandSpec2(0, flags, payload);
			}
			catch (CommandParsingException)
			{
				return new CommandSpec2(CommandErrorCode.PARSING_ERROR);
			}
		}

		private static int Divide(byte[] bytes, ref List<byte[]> headers, ref List<byte[]> payloads)
		{
			var offset = 0;
			while (offset < bytes.Length)
			{
				// A trailing fragment shorter than a header is ignored.
				if (bytes.Length - offset < (int) HEADER_SIZE)
				{
					return headers.Count;
				}

				var h = new[] {bytes[offset], bytes[offset + 1], bytes[offset + 2], bytes[offset + 3]};
				// Length is read from header bytes 1 and 2 and covers the whole frame including
				// header and command id.
				var size = System.BitConverter.ToInt16(new[] {h[1], h[2]}, 0);

				// (size - 6) results in a negative number when size has the default value (0).
				if (size < (int) HEADER_SIZE)
				{
					return headers.Count;
				}

				// A frame announcing more bytes than were received ends parsing.
				if (size > bytes.Length - offset)
				{
					return headers.Count;
				}

				var p = new byte[size - (int) HEADER_SIZE];
				System.Array.ConstrainedCopy(bytes, offset + (int) HEADER_SIZE, p, 0, p.Length);
				headers.Add(h);
				payloads.Add(p);
				offset = offset + p.Length + (int) HEADER_SIZE;
			}
			return headers.Count;
		}

		// Specification of header
		// ---> |STX|LL|LH|FLAGS|
		// STX : Default frame indicator, always 0x23, 1 byte
		// LL  : LSB of packet length, 1 byte
		// LH  : MSB of packet length, 1 byte
		// FLAGS : Flag indicator, 1 byte
		protected override byte[] GenerateHeader(byte[] payload)
		{
			// The length is 4 plus the payload, which already includes the command id, LSB first.
			var length = _flags[Flag.CRC] ? 4 + payload.Length + 2 : 4 + payload.Length;
			var packetLength = new[] {(byte) length, (byte) (length >> 8)};
			byte startOfTransmission = (byte) '#';
			var flags = _flags.Flags;
			return new[] {startOfTransmission, packetLength[0], packetLength[1], flags};
		}

		// Specification of payload
		// ---> |CID0|CID1|KEY1;Value1;KEY2;Value2;...;KEYN;ValueN;|
		// CID0 : LSB of command id, 1 byte
		// CID1 : MSB of command id, 1 byte
		// KEYN : ASCII key, n bytes
		// ValueN : ASCII value, n bytes
		protected override byte[] GeneratePayload()
		{
			var command = new byte[] {_command[0], _command[1]};
			var p = _payload.ToByteArray(";");
			var buffer = new byte[command.Length + p.Length];
			System.Array.ConstrainedCopy(command, 0, buffer, 0, command.Length);
			System.Array.ConstrainedCopy(p, 0, buffer, command.Length, p.Length);
			return buffer;
		}
	}
}
