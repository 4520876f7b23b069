/*
 * Holds a command's parameters keyed by protocol enum values and converts them to and from wire
 * bytes. A static table maps each known key to a description that says whether the key is ASCII or
 * binary, how its value is converted, whether it may be absent and, for ASCII keys, the regular
 * expression that finds it in received text. Parsing runs through FromByteArray, then either
 * FromAsciiString, which searches the whole text once per hinted key, or FromBinaryData, which
 * slices the bytes in hint order. Encoding runs through ToByteArray, which either joins ASCII
 * parts with a separator or concatenates binary parts. A single payload holds only ASCII keys or
 * only binary keys, never both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Jalmebex.Commands.Converter;
using Jalmebex.Commands.Specification1;
using Jalmebex.Commands.Specification2;

namespace Jalmebex.Commands
{
    /// <summary>
    /// Container class for holding and passing parameters around.
    /// </summary>
    public class CommandPayload : IEnumerable<KeyValuePair<Enum, object>>
    {
        public CommandPayload()
        {
        }

        /// <summary>
        /// Parses payload according to hints. It throws CommandParsingException when the hints mix
        /// ASCII and binary keys or a required ASCII key is not found, and KeyNotFoundException for
        /// a hint that is not in the lookup table.
        /// </summary>
        public CommandPayload(byte[] payload, Enum[] hints)
        {
            FromByteArray(payload, hints);
        }

        /// <summary>
        /// Dictionary holding the parameter values, parameter index is the 
        /// enum type given based on the command protocol.
        /// </summary>
        private Dictionary<Enum, object> _parameters = new Dictionary<Enum, object>();

        /// <summary>
        /// Mode of the whole payload. The first key set through the indexer while the dictionary is
        /// empty fixes it, and later keys of the other mode are rejected.
        /// </summary>
        private bool _isASCII = true;

        /// <summary>
        /// Single item getter and setter.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public object this[Enum p]
        {
            get
            {
                // An absent key reads as null rather than throwing, so callers can test for
                // optional parameters.
                if (!_parameters.ContainsKey(p))
                    return null;

                return _parameters[p];
            }
            set
            {
                // The first key stored picks the mode. Without this step an empty payload would
                // keep the default ASCII mode and reject a first binary key.
                if (_parameters.Count == 0)
                    _isASCII = _lookUpTable[p].IsASCII;

                if (_lookUpTable[p].IsASCII != _isASCII)
                    throw new CommandParsingException("Cannot mixmatch BINARY and ASCII");

                // The value is stored in whatever form the key's converter returns, which may
                // differ from what was passed. A key missing from the table throws
                // KeyNotFoundException before anything is stored.
                _parameters[p] = _lookUpTable[p].ToStoredValue(value);
            }
        }

        public byte[] ToByteArray(string separator = "")
        {
            // An empty payload encodes to zero bytes, whatever the separator.
            if (_parameters.Count == 0)
                return new byte[0];

            if (_isASCII)
                return GetAsciiPayload(separator);

            return GetBinaryPayload();
        }

        /// <summary>
        /// Adds a sequence of parameters with the given key (now it only takes the last given
        /// value on the list to set, nothing more).
        /// </summary>
        /// <param name="key"></param>
        /// <param name="values"></param>
        public void Add(Enum key, params object[] values)
        {
            // Only the last value is kept, so Add(k, 1, 2, 3) stores 3, and an empty values array
            // throws IndexOutOfRangeException. Together with GetEnumerator, this overload lets a
            // payload be filled with collection-initializer syntax.
            this[key] = values[values.Length - 1];
        }

        public void Add(Enum key, IEnumerable<object> values)
        {
            // The whole sequence goes to the indexer as one value and is not split into items.
            this[key] = values;
        }

        public IEnumerator<KeyValuePair<Enum, object>> GetEnumerator()
        {
            // Yields the stored, converted values in dictionary order, the same order both
            // encoders use when writing.
            return _parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)_parameters.GetEnumerator();
        }

        /// <summary>
        /// A dictionary of all known parameter entries for the protocol.
        /// </summary>
        private static Dictionary<Enum, CommandParameterDescriptionBase> _lookUpTable = new Dictionary<Enum, CommandParameterDescriptionBase>
        {
            { ParamS1.DT, new CommandParameterDescriptionAscii("\\d\\d\\d\\d-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d|\\d\\d-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d") },
            { ParamS1.Eye, new CommandParameterDescriptionAscii("Eye=(L|R)", true) },
            { ParamS1.IOP, new CommandParameterDescriptionAscii("IOP=\\d*\\.?\\d*") },
            { ParamS1.Mode, new CommandParameterDescriptionAscii("Mode=(H|V)", true) },
            { ParamS1.StdL, new CommandParameterDescriptionAscii("StdL=\\d") },
            { ParamS1.ACK, new CommandParameterDescriptionAscii("ACK") },
            { ParamS1.NACK, new CommandParameterDescriptionAscii("NACK") },
            { ParamS1.sOK, new CommandParameterDescriptionAscii("sOK") },
            { ParamS1.qOK, new CommandParameterDescriptionAscii("qOK|bOK") },
            { ParamS1.fOK, new CommandParameterDescriptionAscii("fOK") },
            { ParamS1.FW, new CommandParameterDescriptionAscii("\\d{4}") },
            { ParamS1.SN, new CommandParameterDescriptionAscii("\\d{4}[a-zA-Z]{2}\\d{3}") },
            { ParamS1.EOD, new CommandParameterDescriptionAscii("EOD", true) },
            { ParamS1.BINARY, new CommandParameterDescriptionBinary(null) },


            { ParamS2.DT, new CommandParameterDescriptionAscii("DT=\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d[+-]\\d\\d:\\d\\d|\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d|\\d\\d-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d") },
            { ParamS2.EYE, new CommandParameterDescriptionAscii("EYE=(OS|OD)|(RIGHT|LEFT)", true) },
            { ParamS2.IOP, new CommandParameterDescriptionAscii("IOP=\\d*\\.?\\d*") },
            { ParamS2.R1, new CommandParameterDescriptionAscii("R1=\\d*\\.?\\d*") },
            { ParamS2.R2, new CommandParameterDescriptionAscii("R2=\\d*\\.?\\d*") },
            { ParamS2.R3, new CommandParameterDescriptionAscii("R3=\\d*\\.?\\d*") },
            { ParamS2.R4, new CommandParameterDescriptionAscii("R4=\\d*\\.?\\d*") },
            { ParamS2.R5, new CommandParameterDescriptionAscii("R5=\\d*\\.?\\d*") },
            { ParamS2.R6, new CommandParameterDescriptionAscii("R6=\\d*\\.?\\d*") },
            { ParamS2.INCL, new CommandParameterDescriptionAscii("INCL=\\-?\\d*") },
            { ParamS2.ID, new CommandParameterDescriptionAscii("ID=\\d{1,2}", true) },
            { ParamS2.STDL, new CommandParameterDescriptionAscii("(?i)STDL=\\d") },
            { ParamS2.FW, new CommandParameterDescriptionAscii("FW=([a-zA-Z0-9. ]){2,10}")},
            { ParamS2.SN, new CommandParameterDescriptionAscii("SN=\\d{4}[a-zA-Z]{2}\\d{3}|SN=")},
            { ParamS2.TYPE, new CommandParameterDescriptionAscii("TYPE=([a-zA-Z0-9]){2,8}|TYPE=") },
            { ParamS2.READ_MEAS, new CommandParameterDescriptionAscii("READ_MEAS=\\d{1,3}") },
            { ParamS2.STATE, new CommandParameterDescriptionAscii("STATE=(PREPARE|FINALIZE)") },
            { ParamS2.CLEAR, new CommandParameterDescriptionAscii("CLEAR=ALL")},
            { ParamS2.BINARY, new CommandParameterDescriptionBinary(null) },
            { ParamS2.MM, new CommandParameterDescriptionAscii("MM=(YES|NO)", true) },
            { ParamS2.RENTAL_MODE, new CommandParameterDescriptionAscii("RENTAL_MODE=(ON|OFF)")},
            { ParamS2.END, new CommandParameterDescriptionAscii("END=\\d\\d\\d\\d-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\d")},
            { ParamS2.HIDE_IOP_RESULTS, new CommandParameterDescriptionAscii("HIDE_IOP_RESULTS=(ON|OFF)")}
        };

        private void FromByteArray(byte[] payload, Enum[] hints)
        {
            // With no hints nothing is parsed and the payload stays empty, whatever bytes were
            // received.
            if (hints.Length == 0)
                return;

            // Check that not mixmatching ASCII and BINARY
            bool ascii = _lookUpTable[hints[0]].IsASCII;

            // Every hint must share the first hint's mode, so a single mismatch rejects the whole
            // payload before any value is stored.
            foreach (Enum h in hints)
            {
                if (_lookUpTable[h].IsASCII != ascii)
                    throw new CommandParsingException("Cannot mixmatch BINARY and ASCII");
            }
            if (ascii)
            {
                // converting to ascii because air-tonometer sends out binary with ASCII, also
                // supports combination of both ascii and binary which is awful to parse reliably.
                // This is a hack that should be redefined if there comes new ASCII out.
                FromAsciiString(Encoding.ASCII.GetString(payload), hints);
            }
            else
                FromBinaryData(payload, hints);
        }

        private void FromBinaryData(byte[] payload, Enum[] hints)
        {
            // A single hint takes the entire buffer whatever its description's Length, so
            // variable-length data needs no declared size.
            if (hints.Length == 1)
            {
                _parameters[hints[0]] = payload;
                return;
            }
            
            // With several hints the buffer is sliced in hint order by each description's Length.
            // For Lengths 4 and 2 and an 8-byte buffer, the first key gets bytes 0-3 and the
            // second gets bytes 4-5, and bytes 6-7 are ignored.
            int counter = 0;
            foreach (Enum h in hints)
            {
                byte[] newPayload = new byte[_lookUpTable[h].Length];
                // A buffer shorter than the slices taken so far plus this one throws
                // CommandParsingException, which CommandSpec1.FromBytes turns into PARSING_ERROR.
                if (counter + newPayload.Length > payload.Length)
                    throw new CommandParsingException("Payload is missing data");
                
                Array.ConstrainedCopy(payload, counter, newPayload, 0, newPayload.Length);
                _parameters[h] = newPayload;
                counter += newPayload.Length;
            }
        }

        private void FromAsciiString(string payload, Enum[] hints)
        {
            // For every hint, find a match based on regular expressions
            // from the ascii payload.

            foreach (Enum h in hints)
            {
                // Each pattern is searched anywhere in the whole text, so keys may arrive in any
                // order and any text between them is skipped. When a pattern matches more than
                // once, the first match is used.
                var reg = new Regex((_lookUpTable[h] as CommandParameterDescriptionAscii).Regex);
                // When no match exists, an optional key is left out and a required key throws
                // CommandParsingException.
                if (reg.IsMatch(payload))
                {
                    string value = reg.Match(payload).Value;
                    
                    // For key=value patterns only the text after the first '=' is kept, so a match
                    // of IOP=17.5 stores 17.5. An alternative without '=', such as RIGHT in the
                    // ParamS2 EYE pattern, gives IndexOf -1, and Substring(0) then keeps the whole
                    // match.
                    if ((_lookUpTable[h] as CommandParameterDescriptionAscii).IsKeyValuePair)
                        value = value.Substring(value.IndexOf("=") + 1);

                    // The raw matched text is stored directly and is not passed through the
                    // converter the way the indexer does.
                    _parameters[h] = value;
                }
                else if (!_lookUpTable[h].Optional)
                    throw new CommandParsingException("Parameter value not found from payload");
            }
        }

        private byte[] GetBinaryPayload()
        {
            // Sizes the output from the stored values, which are read as byte arrays. Each value
            // is then re-encoded by its description's converter and copied in at the running
            // offset, so the encoded length must fit in the length counted here.
            int totalLength = 0;
            int offset = 0;

            foreach (var value in _parameters.Values)
            {
                totalLength += (value as byte[]).Length;
            }

            // allocate mem
            byte[] finalPayload = new byte[totalLength];

            // Go through each parameter one by one and convert them to byte arrays based on their description.
            foreach (Enum k in _parameters.Keys)
            {
                var newPayload = _lookUpTable[k].ToByteArray(_parameters[k]);
                
                // Keys and Values of an unmodified Dictionary enumerate in the same order, so each
                // copy lands where the sizing pass counted it.
                Array.ConstrainedCopy(newPayload, 0, finalPayload, offset, newPayload.Length);
                
                offset += newPayload.Length;
            }

            return finalPayload;
        }

        private byte[] GetAsciiPayload(string separator)
        {
            // Makes an ASCII-based payload out of the parameters, with a separator letter used
            // to split the ASCII strings.

            byte[] finalPayload = new byte[256];
            
            // The scratch buffer holds 256 bytes, so the encoded parameters plus one separator
            // each must fit in 256 bytes, or Array.ConstrainedCopy throws ArgumentException.
            byte[] newPayload = new byte[0];

            var separatorBytes = Encoding.ASCII.GetBytes(separator);
            int offset = 0;

            foreach (Enum k in _parameters.Keys)
            {
                // Key=value parameters are written as the enum member's name, '=', and the stored
                // string, so IOP holding 17.5 becomes IOP=17.5. Plain parameters such as ACK or a
                // bare date-time are encoded from the stored value alone.
                if ((_lookUpTable[k] as CommandParameterDescriptionAscii).IsKeyValuePair)
                    newPayload = _lookUpTable[k].ToByteArray(k.ToString() + "=" + (_parameters[k] as string));
                else
                    newPayload = _lookUpTable[k].ToByteArray(_parameters[k]);

                Array.ConstrainedCopy(newPayload, 0, finalPayload, offset, newPayload.Length);
                // Every part, including the last, is followed by the separator, so parts A and B
                // with a space give 'A B '. An empty separator adds nothing.
                Array.ConstrainedCopy(separatorBytes, 0, finalPayload, offset + newPayload.Length, separatorBytes.Length);

                offset += newPayload.Length + separatorBytes.Length;
            }

            // Trims the scratch buffer down to the bytes actually written.
            byte[] temp = finalPayload;
            finalPayload = new byte[offset];
            Array.ConstrainedCopy(temp, 0, finalPayload, 0, finalPayload.Length);

            return finalPayload;
        }
    }

    /// <summary>
    /// Base class for all parameter descriptions.
    /// </summary>
    public abstract class CommandParameterDescriptionBase
    {
        /// <summary>
        /// Every description owns its converter. ToStoredValue and ToByteArray both delegate to it,
        /// so the description decides both the stored form and the wire form of a key.
        /// </summary>
        protected CommandParameterDescriptionBase(IPayloadConverter converter, bool optional = false)
        {
            _converter = converter;
            Optional = optional;
        }

        public object ToStoredValue(object value)
        {
            return _converter.ToStoredType(value);
        }

        public byte[] ToByteArray(object value)
        {
            return _converter.ToByteArray(value);
        }

        /// <summary>
        /// When true, FromAsciiString tolerates the key being absent from received text. Binary
        /// descriptions always pass false.
        /// </summary>
        public bool Optional { get; private set; }

        /// <summary>
        /// Slice size that FromBinaryData uses when several binary hints share one buffer.
        /// </summary>
        public abstract int Length { get; }

        public abstract bool IsASCII { get; }

        protected IPayloadConverter _converter;
    }

    /// <summary>
    /// Used for simple parameters like ACK, EOD, and so on.
    /// </summary>
    public class CommandParameterDescriptionAscii : CommandParameterDescriptionBase
    {
        /// <summary>
        /// Every ASCII description uses the ASCII converter. The regex both locates the value in
        /// received text and, through IsKeyValuePair, decides how the value is written.
        /// </summary>
        public CommandParameterDescriptionAscii(string regex, bool optional = false) : base(new PayloadConverterASCII(), optional)
        {
            Regex = regex;
        }

        public string Regex { get; internal set; }

        /// <summary>
        /// For ASCII keys this is the character count of the pattern text, for example 3 for ACK,
        /// not the size of any matched value.
        /// </summary>
        public override int Length { get { return Regex.Length; } }

        public override bool IsASCII { get { return true; } }

        /// <summary>
        /// Any '=' in the pattern marks a key=value parameter, including alternatives such as SN=
        /// that allow an empty value.
        /// </summary>
        public bool IsKeyValuePair { get { return Regex.Contains("="); } }
    }

    public class CommandParameterDescriptionBinary : CommandParameterDescriptionBase
    {
        /// <summary>
        /// Binary descriptions are never optional.
        /// </summary>
        public CommandParameterDescriptionBinary(Type type) : base(new PayloadConverterBinary(), false)
        {
            Type = type;
        }

        public Type Type { get; private set; }

        public override int Length
        {
            get
            {
                // The length is the unmanaged size of Type from Marshal.SizeOf, for example 4 for
                // Int32. With no Type the length is 0.
                if (Type != null)
                    return System.Runtime.InteropServices.Marshal.SizeOf(Type);
                else
                    return 0;
            }
        }

        public override bool IsASCII { get { return false; } }
    }
}
