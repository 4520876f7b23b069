// Stand-in for a Spec2 (Bluetooth LE) tonometer: answers one request frame |'#'|LL|LH|FLAGS|CID0|CID1|KEY=VALUE;...| with reply frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Stubs.Tonometer
{
    public class Spec2Simulator
    {
        private const byte CTRL_STATUS = 1, PARTIAL = 2, ASCII_BINARY = 4, NACK_ACK = 16, EOD = 32;
        private const byte ACK = CTRL_STATUS | NACK_ACK;
        private const string DT = "yyyy-MM-ddTHH:mm:sszzz", END = "yyyy-MM-ddTHH:mm:ss";
        private readonly TonometerData _data;
        private TimeSpan _clock;
        private List<byte> _image;

        public Spec2Simulator(TonometerData data, int frameSize = 64)
        {
            _data = data;
            FrameSize = frameSize;
        }

        /// <summary>
        /// The largest reply frame; longer replies go out as PARTIAL frames.
        /// </summary>
        public int FrameSize { get; set; }

        /// <summary>
        /// The last firmware image received in full.
        /// </summary>
        public byte[] ReceivedImage { get; private set; }

        public List<byte[]> Answer(byte[] request)
        {
            if (request.Length < 6 || request[0] != '#' || (request[1] | request[2] << 8) != request.Length)
                return new List<byte[]>();
            var id = request[4] | request[5] << 8;
            var body = request.Skip(6).ToArray();
            if ((request[3] & ASCII_BINARY) != 0)
            {
                if (id != 21846 || _image == null)
                    return Frames(id, CTRL_STATUS, "");
                _image.AddRange(body);
                return Frames(id, ACK, "");
            }
            var p = Encoding.ASCII.GetString(body).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
            var inv = CultureInfo.InvariantCulture;
            string v;
            switch (id)
            {
                case 1: return Frames(id, ACK, string.Format("TYPE={0};SN={1};FW={2};", _data.Model, _data.Serial, _data.Firmware));
                case 2: return Frames(id, ACK, "");
                case 3:
                    if (!p.TryGetValue("DT", out v))
                        return Frames(id, ACK, "DT=" + DateTimeOffset.Now.Add(_clock).ToString(DT, inv) + ";");
                    DateTimeOffset time;
                    if (!DateTimeOffset.TryParseExact(v, new[] { DT, END }, inv, DateTimeStyles.AssumeLocal, out time))
                        break;
                    _clock = time - DateTimeOffset.Now;
                    return Frames(id, ACK, "");
                case 21845:
                    if (p.TryGetValue("CLEAR", out v) && v == "ALL")
                    {
                        _data.Readings.Clear();
                        return Frames(id, ACK, "");
                    }
                    int index;
                    if (!p.TryGetValue("READ_MEAS", out v) || !int.TryParse(v, out index))
                        break;
                    var n = _data.Readings.Count;
                    if (index >= n)
                        return Frames(id, ACK | EOD, "");
                    var r = _data.Readings[n - 1 - index];
                    return Frames(id, ACK, string.Format(inv, "DT={0};EYE={1};IOP={2};STDL={3};INCL={4};{5}ID={6};MM={7};",
                        r.Time.ToString(DT, inv), r.Eye == "L" ? "OS" : "OD", r.Iop, r.StdL, r.Inclination,
                        string.Concat(r.Intermediate.Select((x, k) => string.Format(inv, "R{0}={1};", k + 1, x))), n - index, r.Marked ? "YES" : "NO"));
                case 21846:
                    p.TryGetValue("STATE", out v);
                    if (v == "PREPARE")
                        _image = new List<byte>();
                    else if (v == "FINALIZE" && _image != null)
                    {
                        ReceivedImage = _image.ToArray();
                        _image = null;
                    }
                    else
                        break;
                    return Frames(id, ACK, "");
                case 21856:
                    if (!p.TryGetValue("HIDE_IOP_RESULTS", out v))
                        return Frames(id, ACK, "HIDE_IOP_RESULTS=" + (_data.Hide ? "ON" : "OFF") + ";");
                    _data.Hide = v == "ON";
                    return Frames(id, ACK, "");
                case 21857:
                    if (!p.TryGetValue("RENTAL_MODE", out v))
                        return Frames(id, ACK, "RENTAL_MODE=" + (_data.Rental ? "ON" : "OFF") + ";END=" + _data.RentalEnd.ToString(END, inv) + ";");
                    var on = v == "ON";
                    var end = _data.RentalEnd;
                    if (p.TryGetValue("END", out v) && !DateTime.TryParseExact(v, END, inv, DateTimeStyles.None, out end))
                        break;
                    _data.Rental = on;
                    _data.RentalEnd = end;
                    return Frames(id, ACK, "");
            }
            return Frames(id, CTRL_STATUS, "");
        }

        /// <summary>
        /// Splits the reply payload over frames of FrameSize bytes; all but the last carry PARTIAL.
        /// </summary>
        private List<byte[]> Frames(int id, int flags, string text)
        {
            var payload = Encoding.ASCII.GetBytes(text);
            var room = FrameSize - 6;
            var frames = new List<byte[]>();
            var offset = 0;
            do
            {
                var piece = payload.Skip(offset).Take(room).ToArray();
                offset += piece.Length;
                var size = 6 + piece.Length;
                var f = flags | (offset < payload.Length ? PARTIAL : 0);
                frames.Add(new[] { (byte)'#', (byte)size, (byte)(size >> 8), (byte)f, (byte)id, (byte)(id >> 8) }.Concat(piece).ToArray());
            } while (offset < payload.Length);
            return frames;
        }
    }
}
