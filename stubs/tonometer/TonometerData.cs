// Stand-in for a tonometer's memory: identity, hide/rental state and stored readings, loaded from a text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stubs.Tonometer
{
    /// <summary>
    /// One stored reading. Eye is "R" or "L", Mode "H" or "V".
    /// </summary>
    public class Reading
    {
        public DateTimeOffset Time;
        public string Eye = "R";
        public double Iop;
        public int StdL;
        public string Mode = "H";
        public int Inclination;
        public bool Marked;
        public double[] Intermediate;
    }

    /// <summary>
    /// What a tonometer holds. Readings are in memory order, oldest first.
    /// </summary>
    public class TonometerData
    {
        public string Serial = "";
        public string Firmware = "";
        public string Model = "";
        public bool Hide;
        public bool Rental;
        public DateTime RentalEnd = new DateTime(2000, 1, 1);
        public List<Reading> Readings = new List<Reading>();

        /// <summary>
        /// Lines "key value...": serial, firmware, model, hide ON|OFF, rental ON|OFF [end],
        /// reading TIME EYE IOP [STDL [MODE [INCL [MARKED [R1,...,R6]]]]]; '#' starts a comment.
        /// </summary>
        public static TonometerData Load(string path)
        {
            var data = new TonometerData();
            var inv = CultureInfo.InvariantCulture;
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2 || f[0].StartsWith("#"))
                    continue;
                switch (f[0])
                {
                    case "serial": data.Serial = f[1]; break;
                    case "firmware": data.Firmware = f[1]; break;
                    case "model": data.Model = f[1]; break;
                    case "hide": data.Hide = f[1] == "ON"; break;
                    case "rental":
                        data.Rental = f[1] == "ON";
                        if (f.Length > 2) data.RentalEnd = DateTime.Parse(f[2], inv);
                        break;
                    case "reading":
                        var r = new Reading { Time = DateTimeOffset.Parse(f[1], inv), Eye = f[2], Iop = double.Parse(f[3], inv) };
                        if (f.Length > 4) r.StdL = int.Parse(f[4]);
                        if (f.Length > 5) r.Mode = f[5];
                        if (f.Length > 6) r.Inclination = int.Parse(f[6]);
                        if (f.Length > 7) r.Marked = f[7] == "YES";
                        r.Intermediate = f.Length > 8 ? f[8].Split(',').Select(v => double.Parse(v, inv)).ToArray() : Enumerable.Repeat(r.Iop, 6).ToArray();
                        data.Readings.Add(r);
                        break;
                }
            }
            return data;
        }
    }
}
