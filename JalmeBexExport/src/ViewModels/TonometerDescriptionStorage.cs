/*
 * Keeps one TonometerDescription per serial and creates each one on first request, with a
 * placeholder under NULL_DESCRIPTION registered at construction.
 */
using Jalmebex.ViewModels;
using System.Collections.Generic;

namespace Jalmebex.ViewModels
{
    public class TonometerDescriptionStorage
    {
        private Dictionary<string, TonometerDescription> _descriptions = new Dictionary<string, TonometerDescription>();

        public TonometerDescriptionStorage()
        {
            _descriptions[TonometerDescription.NULL_DESCRIPTION] = new TonometerDescription(TonometerDescription.NULL_DESCRIPTION);
        }

        /// <summary>
        /// Builds a placeholder that is not stored and carries the measurements, update time and
        /// model of the given description.
        /// </summary>
        public TonometerDescription DummyClone(TonometerDescription description)
        {
            TonometerDescription dummyClone = new TonometerDescription(TonometerDescription.NULL_DESCRIPTION);
            dummyClone.Measurements.InsertRange(0, description.Measurements);
            dummyClone.TimeUpdated = description.TimeUpdated;
            dummyClone.Model = description.Model;
            return dummyClone;
        }

        /// <summary>
        /// Repeated calls with the same serial return the same instance, so changes made through it
        /// stay in storage.
        /// </summary>
        public TonometerDescription GetDescription(string serial)
        {
            if (!_descriptions.ContainsKey(serial))
            {
                _descriptions[serial] = new TonometerDescription(serial);
            }
            return _descriptions[serial];
        }
    }
}
