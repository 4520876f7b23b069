namespace Jalmebex.Connections.Connection
{
    /// <summary>
    /// Reads a frame length that counts the whole frame from two header bytes. Frames follow one
    /// another while the flags byte after the length carries PARTIAL (as in the second
    /// specification's |STX|LL|LH|FLAGS| header).
    /// </summary>
    public class IndexDataLengthInspector : IDataLengthInspector
    {
        private const byte PARTIAL = 2;

        private readonly int _lowIndex;
        private readonly int _highIndex;
        private readonly bool _bigEndian;

        public IndexDataLengthInspector(int lowIndex, int highIndex, bool bigEndian)
        {
            _lowIndex = lowIndex;
            _highIndex = highIndex;
            _bigEndian = bigEndian;
        }

        public int GetReadLength(byte[] readData)
        {
            int flagsIndex = System.Math.Max(_lowIndex, _highIndex) + 1;
            int offset = 0;
            while (true)
            {
                int remaining = readData.Length - offset;
                if (remaining <= flagsIndex)
                    return flagsIndex + 1 - remaining;

                byte low = readData[offset + (_bigEndian ? _highIndex : _lowIndex)];
                byte high = readData[offset + (_bigEndian ? _lowIndex : _highIndex)];
                int size = low | (high << 8);

                // A length that cannot hold its own header ends the reply.
                if (size <= flagsIndex)
                    return 0;
                if (size > remaining)
                    return size - remaining;
                if ((readData[offset + flagsIndex] & PARTIAL) == 0)
                    return 0;

                offset += size;
            }
        }
    }
}
