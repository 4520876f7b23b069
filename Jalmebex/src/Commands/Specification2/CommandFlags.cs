/*
 * Holds a set of protocol flag bits in one byte, read and written per flag through the indexer and
 * read whole through Flags.
 */
using System;
using System.Runtime.CompilerServices;

namespace Jalmebex.Commands.Specification2
{
    public class CommandFlags
    {
        public CommandFlags()
        {
        }

        public CommandFlags(Flag bits)
        {
            _flags = bits;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetFlag(Flag flag, bool value)
        {
            // The bits are toggled only when the value differs. In 8 bits, ~(flags ^ ~flag) equals
            // flags ^ flag, so flags 0101 set true for mask 0010 become 0111.
            if (value != GetFlag(flag))
                _flags = (Flag)(byte)~((byte)_flags ^ ((byte)flag ^ 0xffu));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool GetFlag(Flag flag)
        {
            // True only when every bit of the mask is set, so a multi-bit flag reads false while
            // only partly set.
            return flag == (_flags & flag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private byte GetFlags()
        {
            return (byte)_flags;
        }

        public bool this[Flag flag]
        {
            get { return GetFlag(flag); }
            set { SetFlag(flag, value); }
        }
        public byte Flags
        {
            get { return GetFlags(); }
        }

        /// <summary>
        /// Calls to this method are compiled out unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void PrintFlags()
        {
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.CTRL_STATUS) ? "CTRL ON" : "CTRL OFF");
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.PARTIAL) ? "PARTIAL ON" : "PARTIAL OFF");
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.ASCII_BINARY) ? "ASCII/BINARY ON" : "ASCII/BINARY OFF");
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.CRC) ? "CRC ON" : "CRC OFF");
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.NACK_ACK) ? "NACK_ACK ON" : "NACK_ACK OFF");
            System.Diagnostics.Debug.WriteLine(GetFlag(Flag.EOD) ? "EOD ON" : "EOD OFF");
        }
        
        private Flag _flags;
    }
}
