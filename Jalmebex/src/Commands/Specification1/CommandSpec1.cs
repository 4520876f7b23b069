/*
 * Frames and unframes first-specification commands. A frame is '#', a length byte counting the
 * whole frame, the command byte, and then the payload. A command byte of 0 stands for unframed
 * bytes that are only payload. FromBytes turns a received buffer into a command holding either
 * parsed parameters or an error code, while GenerateHeader and GeneratePayload supply the two
 * halves of an outgoing frame.
 */
using System;

namespace Jalmebex.Commands.Specification1
{
    /// <summary>
    /// Contains the parameter parsings for the first specification protcol.
    /// </summary>
    public sealed class CommandSpec1 : CommandBase
    {
        private byte _command;

        /// <summary>
        /// Command value 0 marks a command with no header, both when parsing an unframed reply and
        /// when building output.
        /// </summary>
        private static readonly byte NO_HEADER = 0;
        public static uint HEADER_SIZE
        {
            get { return 3; }
        }

        public CommandSpec1(CommandErrorCode error) : this(0, new CommandPayload())
        {
            ErrorCode = error;
        }

        public CommandSpec1(byte command) : this(command, new CommandPayload())
        {
        }

        public CommandSpec1(byte command, CommandPayload payload) : base(payload)
        {
            _command = command;
        }

        public static CommandSpec1 FromBytes(byte[] bytes, params Enum[] hints)
        {
            if (bytes.Length == 0)
                return new CommandSpec1(CommandErrorCode.MISSING_DATA_ERROR);

            byte hiddenCommand = NO_HEADER;

            byte[] newBytes;
            
            if (bytes[0] != (byte)'#')
            {
                newBytes = bytes;
            }
            else
            {
                // The length byte counts the 3 header bytes themselves. For example, '#', 6, 'M'
                // and three data bytes yields 3 data bytes, and any bytes past the stated length
                // are ignored.
                if (bytes.Length < HEADER_SIZE)
                    return new CommandSpec1(CommandErrorCode.MISSING_DATA_ERROR);

                var header = new byte[] { bytes[0], bytes[1] };

                if (header[1] < HEADER_SIZE)
                    return new CommandSpec1(CommandErrorCode.PARSING_ERROR);

                if (header[1] > bytes.Length)
                    return new CommandSpec1(CommandErrorCode.MISSING_DATA_ERROR);

                hiddenCommand = bytes[2];
                newBytes = new byte[header[1] - HEADER_SIZE];
                Array.ConstrainedCopy(bytes, (int)HEADER_SIZE, newBytes, 0, newBytes.Length);
            }

            try
            {
                var data = new CommandPayload(newBytes, hints);

                return new CommandSpec1(hiddenCommand, data);
            }
            catch (CommandParsingException)
            {
                // Only CommandParsingException becomes PARSING_ERROR, and any other exception from
                // parsing reaches the caller.
                return new CommandSpec1(CommandErrorCode.PARSING_ERROR);
            }
        }

        protected override byte[] GenerateHeader(byte[] payload)
        {
            if (_command == NO_HEADER)
                return new byte[0];

            byte header = (byte)'#';
            // The length counts the 2 header bytes plus the command byte and the data. The byte
            // cast keeps only the low 8 bits, so a frame must stay under 256 bytes.
            byte frameLength = (byte)(2 + (byte)payload.Length);

            return new byte[] { header, frameLength };
        }

        protected override byte[] GeneratePayload()
        {
            if (_command == NO_HEADER)
                return _payload.ToByteArray();

            // ASCII parameters after the command byte are separated by spaces, while binary
            // parameters are concatenated.
            byte[] dataPayload = _payload.ToByteArray(" ");

            var payload = new byte[1 + dataPayload.Length];
            payload[0] = _command;
            Array.ConstrainedCopy(dataPayload, 0, payload, 1, dataPayload.Length);

            return payload;
        }
    }
}
