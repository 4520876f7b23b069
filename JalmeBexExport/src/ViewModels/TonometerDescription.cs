using Jalmebex.Domain;
using Jalmebex.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalmebex.ViewModels {
	/// <summary>
	/// Wrapper around TonometerMeasurement.  Replaces plain Boolean flags.
	/// </summary>
	public class TonometerDescriptionMeasurement {
		/// <summary>
		/// Stored Jalmebex measurement.
		/// </summary>
		public TonometerMeasurement Measurement { get; private set; }

		/// <summary>
		/// Measurement has been posted to the server.
		/// </summary>
		public bool IsPosted { get; set; }
		/// <summary>
		/// Measurement has been saved by the user.
		/// </summary>
		public bool IsSaved { get; set; }
		/// <summary>
		/// Measurement has been deleted from the tonometer.
		/// </summary>
		public bool IsDeleted { get; set; }
		/// <summary>
		/// Measurement has been hidden.
		/// </summary>
		public bool IsHidden { get; set; }

		/// <summary>
		/// Implicit conversion operator, allows this class to be used as a TonometerMeasurement .
		/// </summary>
		/// <param name="m">Original object.</param>
		public static implicit operator TonometerMeasurement(TonometerDescriptionMeasurement m) {
			// A null wrapper throws here instead of converting to null.
			return m.Measurement;
		}

		/// <summary>
		/// Casting operator, converts a TonometerMeasurement to a TonometerDescriptionMeasurement.
		/// </summary>
		/// <param name="m">Measurement to cast.</param>
		public static explicit operator TonometerDescriptionMeasurement(TonometerMeasurement m) {
			return new TonometerDescriptionMeasurement(m);
		}
		
		public TonometerDescriptionMeasurement(TonometerMeasurement measurement) {
			Measurement = measurement;
			IsPosted = false;
			IsSaved = false;
			IsDeleted = false;
			IsHidden = false;
		}
	}

	/// <summary>
	/// Description of a tonometer device.
	/// </summary>
	public sealed class TonometerDescription : PropertyChangedBase {
		public class RentalMode
		{
			public RentalMode(bool mode, DateTime dt)
			{
				Mode = mode;
				End = dt;
			}

			public bool Mode { get; set; }
			public DateTime End { get; set; }
		}

		/// <summary>
		/// Serial for a nullable description.
		/// </summary>
		public static string NULL_DESCRIPTION = "nullable_description";

		/// <summary>
		/// Create a description for a tonometer serial (NULL_DESCRIPTION creates a nullable description).
		/// </summary>
		/// <param name="serial">Serial of the tonometer device.</param>
		public TonometerDescription(string serial) {
			// The NULL_DESCRIPTION marker is stored as a null serial. That makes IsValid false and
			// HasRemovableMeasurements false.
			Serial = serial != NULL_DESCRIPTION ? serial : null;
		}

		/// <summary>
		/// List of un-posted measurements.
		/// </summary>
		public List<TonometerMeasurement> UnPostedMeasurements {
			get {
				// Each call builds a new list. Flag changes go through the wrappers in
				// Measurements, not through these lists.
				return Measurements.FindAll(m => !m.IsPosted).ConvertAll(m => (TonometerMeasurement)m);
			}
		}
		public List<TonometerMeasurement> DisplayedMeasurements {
			get {
				return Measurements.FindAll(m => !m.IsHidden).ConvertAll(m => (TonometerMeasurement)m);
			}
		}

		/// <summary>
		/// List of un-saved measurements.
		/// </summary>
		public List<TonometerMeasurement> UnSavedMeasurements {
			get {
				return Measurements.FindAll(m => !m.IsSaved).ConvertAll(m => (TonometerMeasurement)m);
			}
		}

		/// <summary>
		/// List of all measurements.
		/// </summary>
		public List<TonometerMeasurement> AllMeasurements {
			get {
				return Measurements.ConvertAll(m => (TonometerMeasurement)m);
			}
		}

		/// <summary>
		/// Last device time.
		/// </summary>
		public DateTimeOffset LastDeviceTime { get; set; } = DateTimeOffset.MinValue;
		public string TimeUpdated { get; set; }

		public RentalMode RentalStatus { get; set; } = new RentalMode(false, new DateTime(1970, 1, 1));
		/// <summary>
		/// Check if the description is valid and can be used to store measurements.
		/// </summary>
		/// <returns>Validity.</returns>
		public bool IsValid => Serial != null && Serial != "" && Software != null && Software != "" && Model != DeviceType.None;

		/// <summary>
		/// Check whether the description has unhandled measurements (measurements that are not saved and not posted yet)
		/// </summary>
		public bool HasUnhandledMeasurements {
			get
			{
				// This is true when at least one measurement is unsaved and at least one, possibly
				// a different one, is unposted.
				return Measurements.Any(m => !m.IsSaved) &&
						   Measurements.Any(m => !m.IsPosted);
			}
		}

		/// <summary>
		/// Check whether the description has unposed measurements (measurements that are not posted to the server yet).
		/// </summary>
		public bool HasUnpostedMeasurements {
			get
			{
				return Measurements.Any(m => !m.IsPosted);
			}
		}

		/// <summary>
		/// Mark all measurements until specified measurement as saved
		/// </summary>
		/// <param name="saved">Last measurement to mark as saved.</param>
		public void MeasurementsSavedUpTo(TonometerMeasurement saved) {
			// Walks from the oldest entry (end of list) toward the newest, marking each one saved
			// up to and including the match. If there is no match, all are marked. Example: [m3,
			// m2, m1] with m2 gives m1 and m2 saved, m3 not.
			for(int i = Measurements.Count-1; i >= 0; i--) {
				if (Measurements[i].Measurement == saved) {
					Measurements[i].IsSaved = true;
					break;
				} else {
					Measurements[i].IsSaved = true;
				}
			}

			DescriptionUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Check whether the desciption has removable measurements (measurements that can be removed from the tonometer).
		/// </summary>
		public bool HasRemovableMeasurements {
			get
			{
				if (Serial != null && Measurements.Count > 0)
				{
					// all unsaved measurements should be posted, unless in local mode
					if ((Model == DeviceType.JalmebexPro) || (Model == DeviceType.JalmeBex700Series) || (Model == DeviceType.JalmebexHome))
					{
						// Local mode always allows removal. Otherwise nothing may be unhandled and
						// at least one measurement must not yet be marked deleted.
						return jalmeBexLink.Default.LocalMode ||
								((!HasUnhandledMeasurements && Measurements.Count > 0) && Measurements.Count > Measurements.Where(m => m != null && m.IsDeleted).Count());
					}
					// Models not listed may be removed whenever a serial and at least one
					// measurement exist.
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Hide status has been read / changed.
		/// </summary>
		public bool HideStatus { get; set; }

		/// <summary>
		/// Serial of the tonometer device (null indicates a nullable description).
		/// </summary>
		public string Serial { get; set; }
		/// <summary>
		/// Software version fo the tonometer device.
		/// </summary>
		public string Software { get; set; }
		/// <summary>
		/// Model of the tonometer device.
		/// </summary>
		public DeviceType Model { get; set; }


		/// <summary>
		/// Event that handles changes to the description.
		/// </summary>
		public event EventHandler<EventArgs> DescriptionUpdated;

		/// <summary>
		/// List of measurements.
		/// </summary>
		public List<TonometerDescriptionMeasurement> Measurements { get; set; } = new List<TonometerDescriptionMeasurement>();
		/// <summary>
		/// Timestamp of the last measurement read.
		/// </summary>
		public DateTimeOffset LastReadTimeStamp { get; private set; } = DateTimeOffset.MinValue;
		/// <summary>
		/// Add measurements the description.
		/// </summary>
		/// <param name="measurements">List of measurements.</param>
		public void AddMeasurements(List<TonometerMeasurement> measurements) {

			if (measurements.Count == 0) 
				return;

			if (Model == DeviceType.JalmeBex700Series) {
				// Eye values are rewritten on the incoming objects themselves, before they are
				// wrapped and stored.
				CorrectMeasurementsEyeValues(ref measurements);
			}
			// Insert in front (array is sorted with latest measurement first)
			Measurements.InsertRange(0, measurements.ToList().ConvertAll(m => (TonometerDescriptionMeasurement)m));

			// The read position follows the newest stored measurement.
			LastReadTimeStamp = Measurements[0].Measurement.MeasurementTime;

			if (HideStatus) {
				// Hide mode hides every stored measurement, not only the new ones.
				HideMeasurements();
			}
		}

		/// <summary>
		/// Mark all measurements as posted and inform relevant places.
		/// </summary>
		public void MeasurementsPosted() {
			Measurements.ForEach(m => m.IsPosted = true);
			DescriptionUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Hide all measurements in the storage.
		/// </summary>
		public void HideMeasurements() {
			Measurements.ForEach(m => m.IsHidden = true);
			TimeUpdated = null;
			DescriptionUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Show all measurements in the storage.
		/// </summary>
		public void ShowMeasurements() {
			Measurements.ForEach(m => m.IsHidden = false);
			TimeUpdated = null;
			DescriptionUpdated?.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Mark all measurements in the storage as deleted.
		/// </summary>
		public void ClearMeasurements() {
			// No DescriptionUpdated is raised here, so the caller must notify.
			Measurements.ForEach(m => m.IsDeleted = true);
			TimeUpdated = null;
		}
		/// <summary>
		/// Clear all measurements in the storage.
		/// </summary>
		public void ClearMeasurementsImmediately() {
			Measurements.Clear();
			TimeUpdated = null;
		}

		/// <summary>
		/// Unload not-needed objects from the devices
		/// </summary>
		public void Unload() {
			Measurements.RemoveAll(m => m.IsDeleted);
		}

		/// <summary>
		/// Load previously serialized data into the description.
		/// </summary>
		internal void Load() {
			TimeUpdated = null;

			// With hide mode on, the stored hidden flags are kept. With it off, everything becomes
			// visible again.
			if (!HideStatus) {
				Measurements.ForEach(m => m.IsHidden = false);
			}
		}

		/// <summary>
		/// Decides the eye of a measurement from the previous measurement.
		/// </summary>
		/// <param name="eyeDefault">Eye of the previous measurement.</param>
		/// <param name="prevMeasurement">Previous measurement.</param>
		/// <param name="measurement">Measurement to decide the eye for.</param>
		private Eye DecideNextEyeDefault(Eye eyeDefault, TonometerMeasurement prevMeasurement, TonometerMeasurement measurement) {
			// The gap runs from prevMeasurement to measurement. When it exceeds 15 minutes, the
			// sequence restarts at the right eye.
			if ((measurement.MeasurementTime - prevMeasurement.MeasurementTime) > new TimeSpan(0, 15, 0))
				return Eye.Right; // more than 15 minutes between measurements → default to right eye

			if (prevMeasurement.IsValidMeasurement) {
				// Next measurement is the opposite eye if previous measurement was valid and the same eye otherwise
				return eyeDefault == Eye.Right ? Eye.Left : Eye.Right;
			}

			// An invalid previous reading keeps the same eye. Example: OD valid then next gives
			// OS; OD invalid then next stays OD.
			return eyeDefault;
		}

		private void CorrectMeasurementsEyeValues(ref List<TonometerMeasurement> measurements) {
			if (measurements.Count > 0) {
				// The list is newest first, so the walk starts at the oldest entry, the last one,
				// which always starts as the right eye.
				measurements[measurements.Count - 1].Eye = Eye.Right;

				for (int i = measurements.Count - 2; i >= 0; i--) {
					measurements[i].Eye = DecideNextEyeDefault(measurements[i + 1].Eye, measurements[i + 1], measurements[i]);
				}
			}
		}
	}
}
