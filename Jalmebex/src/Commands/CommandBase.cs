/*
 * Holds a command's keyed values in its payload and turns them into a frame for sending;
 * subclasses supply the header and payload bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalmebex.Commands
{
    /// <summary>
    /// A command frame of either specification: the header comes from the payload it precedes.
    /// </summary>
    public abstract class CommandBase : IEnumerable<KeyValuePair<Enum, object>>
    {
        protected CommandPayload _payload;

        protected CommandBase(CommandPayload payload)
        {
            _payload = payload;
        }

        public CommandErrorCode ErrorCode { get; protected set; }

        public object this[Enum p]
        {
            get { return _payload[p]; }
        }

        /// <summary>
        /// Together with IEnumerable, this Add lets a command be filled with collection initializer
        /// syntax.
        /// </summary>
        public void Add(Enum key, object value)
        {
            _payload[key] = value;
        }

        public byte[] MakeSendBuffer()
        {
            // The payload is built first because the header is generated from it; the frame is the
            // header bytes followed by the payload bytes.
            var payload = GeneratePayload();
            return ExtensionMethods.CombineByteArrays(new List<byte[]> { GenerateHeader(payload), payload });
        }

        protected abstract byte[] GenerateHeader(byte[] payload);

        protected abstract byte[] GeneratePayload();

        public IEnumerator<KeyValuePair<Enum, object>> GetEnumerator()
        {
            return _payload.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
