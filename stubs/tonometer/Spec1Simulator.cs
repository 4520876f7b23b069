// Stand-in for a Spec1 (USB serial) tonometer: answers one request frame '#', length, command, data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Stubs.Tonometer
{
    public class Spec1Simulator
    {
        private const string DT = "yyyy-MM-dd HH:mm:ss";
        private readonly TonometerData _data;
        private TimeSpan _clock;
        private int _reads;
        private List<byte> _image;
        private int _chunk;

        public Spec1Simulator(TonometerData data)
        {
            _data = data;
        }

        /// <summary>
        /// Raised on 'R' after the reply is made: the device reboots.
        /// </summary>
        public event Action ResetRequested;

        /// <summary>
        /// The last firmware image received in full.
        /// </summary>
        public byte[] ReceivedImage { get; private set; }

        public byte[] Answer(byte[] request)
        {
            if (request.Length < 3 || request[0] != '#' || request[1] != request.Length)
                return new byte[0];
            var command = (char)request[2];
            var text = Encoding.ASCII.GetString(request, 3, request.Length - 3).Trim();
            if (command != 'M')
                _reads = 0;
            switch (command)
            {
                case 'S': return Frame(command, _data.Serial);
                case 'V': return Frame(command, _data.Firmware);
                case 'T':
                    if (text.Length == 0)
                        return Frame(command, DateTimeOffset.Now.Add(_clock).ToString(DT, CultureInfo.InvariantCulture));
                    DateTimeOffset time;
                    if (!DateTimeOffset.TryParseExact(text, DT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out time))
                        return Frame(command, "NACK");
                    _clock = time - DateTimeOffset.Now;
                    return Frame(command, "ACK");
                case 'M': return NextReading();
                case 'C':
                    _data.Readings.Clear();
                    return Frame(command, "ACK");
                case 'R':
                    ResetRequested?.Invoke();
                    return Frame(command, "ACK");
                case 'U': return Update(request.Skip(3).ToArray());
            }
            return Frame(command, "NACK");
        }

        /// <summary>
        /// Each 'M' answers the next reading, oldest first; after the last one 0xFF ends the data,
        /// and the next 'M' (or another command) starts the next read from the first.
        /// </summary>
        private byte[] NextReading()
        {
            var i = _reads++;
            if (i >= _data.Readings.Count)
            {
                _reads = 0;
                return new byte[] { 0xFF };
            }
            var r = _data.Readings[i];
            return Frame('M', string.Format(CultureInfo.InvariantCulture, "{0} StdL={1} IOP={2} Eye={3} Mode={4}",
                r.Time.ToString(DT, CultureInfo.InvariantCulture), r.StdL, r.Iop, r.Eye, r.Mode));
        }

        /// <summary>
        /// An empty 'U' opens the session (sOK), data 'U's are chunks (qOK, bOK for a short last
        /// one) and the next empty 'U' closes it (fOK).
        /// </summary>
        private byte[] Update(byte[] chunk)
        {
            if (_image == null)
            {
                _image = new List<byte>();
                _chunk = 0;
                return Frame('U', "sOK");
            }
            if (chunk.Length == 0)
            {
                ReceivedImage = _image.ToArray();
                _image = null;
                return Frame('U', "fOK");
            }
            if (_chunk == 0)
                _chunk = chunk.Length;
            _image.AddRange(chunk);
            return Frame('U', chunk.Length < _chunk ? "bOK" : "qOK");
        }

        private static byte[] Frame(char command, string text)
        {
            var body = Encoding.ASCII.GetBytes(text);
            return new[] { (byte)'#', (byte)(3 + body.Length), (byte)command }.Concat(body).ToArray();
        }
    }
}
