/*
 * Sends a command on a serial port and collects its reply under one lock, so a close or a second
 * exchange cannot cut into a read. Open creates the port and keeps it only once it has opened.
 * Each exchange clears stale input, writes, then reads chunk by chunk while Missing reports bytes
 * still due. Read timeouts, which end the loop through the caught exception, decide where a reply
 * that is not a frame ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Jalmebex.Connections.Connection
{
    /// <summary>
    /// A USB tonometer's serial line. A reply that starts with '#' is a first-specification frame
    /// whose second byte counts the whole frame; any other reply ends when the line goes quiet.
    /// Sending on a closed or lost line answers no bytes.
    /// </summary>
    public class SerialConnectionIO : IConnectionIO
    {
        /// <summary>
        /// Assumed line settings: none are given elsewhere (a pty ignores them).
        /// </summary>
        private const int BaudRate = 115200;
        /// <summary>
        /// Each read may wait this long while no byte has come yet, during a '#' frame, or whenever
        /// an inspector decides the length.
        /// </summary>
        private const int ReplyTimeout = 1000;
        /// <summary>
        /// For any other reply, this much silence after the last byte ends it.
        /// </summary>
        private const int QuietTimeout = 50;
        private const byte FrameStart = (byte)'#';

        /// <summary>
        /// Guards _port across Open, Close and exchanges.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _portName;
        private SerialPort _port;

        public SerialConnectionIO(string portName)
        {
            _portName = portName;
        }

        public Action<int> DataWriteCallback { get; set; }
        public Action<int> DataReadCallback { get; set; }

        public uint BufferSize
        {
            get { return 64; }
        }

        public bool Open()
        {
            lock (_lock)
            {
                // A second Open keeps the port already open and reports success.
                if (_port != null)
                    return true;
                // The port is stored only after it opens, so a failed Open leaves the line closed
                // and a later call tries again.
                var port = new SerialPort(_portName, BaudRate) { ReadTimeout = ReplyTimeout, WriteTimeout = ReplyTimeout };
                try
                {
                    port.Open();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
                {
                    return false;
                }
                _port = port;
                return true;
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                try
                {
                    // A failure while closing a lost device is ignored, and _port is cleared
                    // anyway so the next Open builds a fresh port.
                    _port?.Close();
                }
                catch (IOException)
                {
                }
                _port = null;
            }
        }

        public byte[] SendDataAndWaitResponse(byte[] buffer)
        {
            return SendDataAndWaitMultipleResponses(buffer);
        }

        public byte[] SendDataAndWaitMultipleResponses(byte[] buffer, IDataLengthInspector readInspector = null)
        {
            lock (_lock)
            {
                var reply = new List<byte>();
                // A closed line answers an empty array, which TonometerController's Probe counts
                // as no answer.
                if (_port == null)
                    return reply.ToArray();
                try
                {
                    // Drops bytes left over from an earlier reply so they are not read as the
                    // start of this one.
                    _port.DiscardInBuffer();
                    _port.Write(buffer, 0, buffer.Length);
                    DataWriteCallback?.Invoke(buffer.Length);
                    var chunk = new byte[BufferSize];
                    // The first pass asks for one byte only, and that byte decides the framing;
                    // the loop stops once Missing gives zero or less.
                    for (int missing = 1; missing > 0; missing = Missing(reply, readInspector))
                    {
                        _port.ReadTimeout = reply.Count == 0 || readInspector != null || reply[0] == FrameStart ? ReplyTimeout : QuietTimeout;
                        int read = _port.Read(chunk, 0, Math.Min(missing, chunk.Length));
                        if (read == 0)
                            break;
                        reply.AddRange(new ArraySegment<byte>(chunk, 0, read));
                        DataReadCallback?.Invoke(read);
                    }
                }
                catch (Exception e) when (e is TimeoutException || e is IOException || e is InvalidOperationException)
                {
                }
                // A timeout, a lost device or a closed port ends the read, and the bytes gathered
                // so far are returned; this is how a non-frame reply ends after 50 ms of quiet.
                return reply.ToArray();
            }
        }

        /// <summary>
        /// Bytes still to read: the inspector's count, the rest of a '#' frame, or any more bytes.
        /// </summary>
        private int Missing(List<byte> reply, IDataLengthInspector readInspector)
        {
            // The inspector sees the whole reply so far on each pass.
            if (readInspector != null)
                return readInspector.GetReadLength(reply.ToArray());
            // Asks for a full chunk again, so reading goes on until the quiet timeout throws.
            if (reply[0] != FrameStart)
                return (int)BufferSize;
            // With a second byte of 10: after 2 bytes 8 are missing, after 10 bytes none. A count
            // below the bytes already read gives a negative value, which also stops the loop.
            return reply.Count < 2 ? 1 : reply[1] - reply.Count;
        }
    }
}
