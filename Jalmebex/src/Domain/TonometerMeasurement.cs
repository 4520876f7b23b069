/*
 * Holds one reading's time, eye, pressure, level, attitude, inclination and intermediate values;
 * every property but Eye is set only by a constructor.
 */
using System;
using System.Collections.Generic;

namespace Jalmebex.Domain
{
    /// <summary>
    /// One reading as a tonometer reports it.
    /// </summary>
    public class TonometerMeasurement
    {
        public TonometerMeasurement(int id, DateTimeOffset measurementTime, Eye eye, float pressure, int level,
            DeviceAttitude deviceAttitude, int inclination, List<float> intermediateResults, bool marked)
        {
            Id = id;
            MeasurementTime = measurementTime;
            Eye = eye;
            Pressure = pressure;
            Level = level;
            DeviceAttitude = deviceAttitude;
            Inclination = inclination;
            // The caller's list is stored as it is, so changes to it show through this property.
            IntermediateResults = intermediateResults;
            Marked = marked;
        }

        /// <summary>
        /// Readings without an attitude get default(DeviceAttitude).
        /// </summary>
        public TonometerMeasurement(int id, DateTimeOffset measurementTime, Eye eye, float pressure, int level,
            int inclination, List<float> intermediateResults, bool marked)
            : this(id, measurementTime, eye, pressure, level, default(DeviceAttitude), inclination, intermediateResults, marked)
        {
        }

        public int Id { get; private set; }
        public DateTimeOffset MeasurementTime { get; private set; }
        public Eye Eye { get; set; }
        public float Pressure { get; private set; }
        public int Level { get; private set; }
        public DeviceAttitude DeviceAttitude { get; private set; }
        public int Inclination { get; private set; }
        public List<float> IntermediateResults { get; private set; }
        public bool Marked { get; private set; }

        public bool IsValidMeasurement
        {
            // A reading counts as valid only when its pressure is above zero; zero or negative
            // means invalid.
            get { return Pressure > 0; }
        }
    }
}
