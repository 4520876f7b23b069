using System;
using System.Globalization;
using Jalmebex.CsvOutput;
using Jalmebex.Domain;

namespace Jalmebex.Views
{
    /// <summary>
    /// One row of the measurements table and of the saved .csv file: one reading, its score on the
    /// side of its eye. SideLeft is the table's left column, "OD Reading" (right eye); SideRight is
    /// "OS Reading" (left eye). The other side, and both for an undefined eye, stay empty.
    /// </summary>
    public class Measurement : ICsvConvertable
    {
        /// <summary>
        /// One column of the row.
        /// </summary>
        public class Side
        {
            public string Score { get; set; } = "";
        }

        public Measurement(TonometerMeasurement measurement, string device)
        {
            _time = measurement.MeasurementTime;
            _device = device;
            string score = measurement.Pressure.ToString(CultureInfo.InvariantCulture);
            if (measurement.Eye == Eye.Right)
                SideLeft.Score = score;
            else if (measurement.Eye == Eye.Left)
                SideRight.Score = score;
        }

        private readonly DateTimeOffset _time;
        private readonly string _device;
        public Side SideLeft { get; } = new Side();
        public Side SideRight { get; } = new Side();

        public String Serialize()
        {
            return String.Join(",", _time.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture), _time.ToString("HH':'mm':'ss", CultureInfo.InvariantCulture),
                _device, SideLeft.Score, SideRight.Score);
        }

        public String GetCsvHeaders()
        {
            return "Date,Time,Device,OD Reading,OS Reading";
        }
    }
}
