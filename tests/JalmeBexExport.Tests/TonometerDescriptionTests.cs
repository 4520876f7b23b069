/*
 * Exercises TonometerDescription with readings built from one base time: eye assignment for the
 * 700 series, marking readings saved, which readings count as unhandled or removable, and hide
 * mode. Readings go in newest first, as the device reader supplies them, and AllMeasurements is
 * read back in that same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmebex.Domain;
using Jalmebex.Properties;
using Jalmebex.ViewModels;
using Xunit;

namespace JalmeBexExport.Tests
{
    public class TonometerDescriptionTests
    {
        private static readonly DateTimeOffset T0 = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// The minute offset from T0 orders the readings; an iop of 0 gives the failed reading in
        /// the series 700 test.
        /// </summary>
        internal static TonometerMeasurement Reading(int minute, float iop = 15, Eye eye = Eye.Undefined)
        {
            return new TonometerMeasurement(0, T0.AddMinutes(minute), eye, iop, 1, DeviceAttitude.Horizontal, 0, null, false);
        }

        /// <summary>
        /// Readings as the device reader hands them over: newest first.
        /// </summary>
        private static List<TonometerMeasurement> NewestFirst(params TonometerMeasurement[] oldestFirst)
        {
            return oldestFirst.Reverse().ToList();
        }

        [Fact]
        public void Series700EyesAlternateFromTheOldestRestartAfterAPauseAndStayAfterAFailedReading()
        {
            var d = new TonometerDescription("eyes700") { Model = DeviceType.JalmeBex700Series };
            // Trace, oldest first: minutes 0 and 1 give Right, Left; minute 2 has iop 0 and gets
            // Right; minute 3 keeps Right; minute 30 follows a pause and restarts at Right; minute
            // 31 gives Left.
            d.AddMeasurements(NewestFirst(Reading(0), Reading(1), Reading(2, 0), Reading(3), Reading(30), Reading(31)));

            Assert.Equal(new[] { Eye.Right, Eye.Left, Eye.Right, Eye.Right, Eye.Right, Eye.Left },
                d.AllMeasurements.Select(m => m.Eye).Reverse().ToArray());

            // Other models keep the eye the reading came with.
            var other = new TonometerDescription("eyesOther") { Model = DeviceType.TA023 };
            other.AddMeasurements(NewestFirst(Reading(0, eye: Eye.Left)));
            Assert.Equal(Eye.Left, other.AllMeasurements[0].Eye);
        }

        [Fact]
        public void SavedUpToMarksThatReadingAndEveryOlderOne()
        {
            var d = new TonometerDescription("savedUpTo") { Model = DeviceType.TA023 };
            var readings = NewestFirst(Reading(0), Reading(1), Reading(2));
            d.AddMeasurements(readings);

            // readings[1] is minute 1, so minutes 0 and 1 count as saved and only minute 2 stays
            // unsaved; the last read time is still the newest reading.
            d.MeasurementsSavedUpTo(readings[1]);

            Assert.Equal(new[] { readings[0] }, d.UnSavedMeasurements);
            Assert.Equal(T0.AddMinutes(2), d.LastReadTimeStamp);
        }

        /// <summary>
        /// Rows: an untouched Pro has unhandled readings and none removable; posting makes them
        /// removable; a 700 saved up to its newest reading is removable; cleared readings leave
        /// nothing to remove; a TA023 counts as removable while still unhandled.
        /// </summary>
        [Theory]
        [InlineData(DeviceType.JalmebexPro, "", true, false)]
        [InlineData(DeviceType.JalmebexPro, "posted", false, true)]
        [InlineData(DeviceType.JalmeBex700Series, "saved", false, true)]
        [InlineData(DeviceType.JalmebexHome, "posted cleared", false, false)]
        [InlineData(DeviceType.TA023, "", true, true)]
        public void ReadingsAreRemovableOnlyWhenNoneIsUnhandledAndSomeAreLeft(DeviceType model, string handled, bool unhandled, bool removable)
        {
            var d = new TonometerDescription("removable " + model + handled) { Model = model };
            var readings = NewestFirst(Reading(0), Reading(1));
            d.AddMeasurements(readings);
            if (handled.Contains("posted")) d.MeasurementsPosted();
            if (handled.Contains("saved")) d.MeasurementsSavedUpTo(readings[0]);
            if (handled.Contains("cleared")) d.ClearMeasurements();

            Assert.Equal(unhandled, d.HasUnhandledMeasurements);
            Assert.Equal(removable, d.HasRemovableMeasurements);
        }

        [Fact]
        public void LocalModeAllowsRemovalButNeverFromTheNullDescription()
        {
            var d = new TonometerDescription("removableLocal") { Model = DeviceType.JalmebexPro };
            var none = new TonometerDescription(TonometerDescription.NULL_DESCRIPTION) { Model = DeviceType.TA023 };
            d.AddMeasurements(NewestFirst(Reading(0)));
            none.AddMeasurements(NewestFirst(Reading(0)));
            // LocalMode is a shared setting, so it is set back in finally for the other tests.
            jalmeBexLink.Default.LocalMode = true;
            try
            {
                Assert.True(d.HasRemovableMeasurements);
                Assert.False(none.HasRemovableMeasurements);
            }
            finally
            {
                jalmeBexLink.Default.LocalMode = false;
            }
        }

        [Fact]
        public void HideModeHidesEveryReadingAlsoLaterOnesUntilShown()
        {
            var d = new TonometerDescription("hide") { Model = DeviceType.TA023 };
            d.AddMeasurements(NewestFirst(Reading(0)));
            // Hide is turned on after the first reading, and the reading added later is hidden as
            // well.
            d.HideStatus = true;
            d.AddMeasurements(NewestFirst(Reading(1)));
            Assert.Empty(d.DisplayedMeasurements);

            // ShowMeasurements shows both readings and also clears TimeUpdated.
            d.TimeUpdated = "clock set";
            d.ShowMeasurements();

            Assert.Equal(2, d.DisplayedMeasurements.Count);
            Assert.Null(d.TimeUpdated);
        }
    }
}
