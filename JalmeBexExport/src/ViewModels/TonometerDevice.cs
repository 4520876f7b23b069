using Jalmebex.AppLogic;
using Jalmebex.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalmebex.ViewModels {
	/// <summary>
	/// Description of a tonometer device or item. Can be either active (send commands) or in-active (only for describing previous devices).
	/// </summary>
	public class TonometerDevice : PropertyChangedBase {
		/// <summary>
		/// Gets the connection type of the device.
		/// </summary>
		public Connections.ConnectionType ConnectionType => _controller == null ? Connections.ConnectionType.USB : _controller.ConnectionType;

		/// <summary>
		/// Indicates if the device is active.
		/// </summary>
		public bool IsActive => _controller != null;

		public void Reset() {
			_controller.ResetDevice();
		}

		/// <summary>
		/// Set this device to be in-active (not connected and can't send commands).
		/// </summary>
		public void Deactivate() {
			// The controller is cleared first, so IsActive and ConnectionType already report an
			// inactive device when the notifications below fire.
			_controller = null;

			TonometerDescription newDescription = _tonometerDescriptionStorage.DummyClone(Description);

			// Clear and set default state
			Description.DescriptionUpdated -= DescriptionUpdated;
			// The old description is unsubscribed first, so its later updates no longer reach this
			// device. Unload then drops its measurements marked deleted.
			Description.Unload();
			Description = newDescription;
			Description.DescriptionUpdated += DescriptionUpdated;

			OnPropertyChanged("Description");
			OnPropertyChanged("ConnectionType");
		}

		private TonometerError IsTonometerDescriptionValid() {
			if (Description.Serial == "") return TonometerError.TONOMETER_SERIAL_IS_NULL;
			if (Description.Software == "") return TonometerError.TONOMETER_SOFTWARE_IS_NULL;
			if (Description.Model == DeviceType.None || Description.Model == DeviceType.Unsupported) return TonometerError.TONOMETER_MODEL_IS_NULL;
			return TonometerError.TONOMETER_NO_ERROR;
		}

		/// <summary>
		/// Read the rental mode status from the device.
		/// </summary>
		/// <returns>Error code of the action.</returns>
		public TonometerError ReadRentalMode() {
			Tonometer.TonometerResponse<Dictionary<string, object>> res = _controller?.ReadRentalMode();

			// The null check comes first. With no controller, res is null and res.Deactivated
			// would throw.
			if (_controller == null || res.Deactivated)
			{
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			if (!res.Success)
			{
				return TonometerError.TONOMETER_COMMAND_FAILED;
			}

			// Assign stuff
			DateTime rentalDT = new DateTime();
			// The device separates date and time with a space. Replacing it with 'T' gives an
			// ISO-style text for TryParse. A parse failure is reported as a failed command.
			if (DateTime.TryParse(((string)res.Data["rentalEnd"]).Replace(' ', 'T'), out rentalDT))
			{
				// For the HOME model without internet, the stored rental status is left unchanged,
				// yet the call still reports success.
				if (Description.Model != DeviceType.JalmebexHome || ApplicationLogic.IsInternetConnected)
				{
					Description.RentalStatus = new TonometerDescription.RentalMode(((string)res.Data["rentalMode"]).Equals("ON") ? true : false, rentalDT);
				}
				return TonometerError.TONOMETER_NO_ERROR;
			}
			else
			{
				return TonometerError.TONOMETER_COMMAND_FAILED;
			}
		}

		public TonometerError SetRentalMode(bool trueFalse, DateTime rentalEnd = new DateTime())
		{
			DateTime dateTime2000 = new DateTime(2000, 1, 1);
			// Any end before the year 2000, including the default value, is stored locally as
			// 1970-01-01. The device is sent 2000-01-01 instead. Example: new DateTime() leads to
			// the description holding 1970-01-01 and the device receiving 2000-01-01.
			if (DateTime.Compare(rentalEnd, dateTime2000) < 0)
				rentalEnd = new DateTime(1970, 1, 1);
			
			var res = _controller?.SetRentalMode(trueFalse, DateTime.Compare(rentalEnd, dateTime2000) < 0 ? dateTime2000 : rentalEnd);

			if (_controller == null || res.Deactivated)
			{
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			if (!res.Success)
			{ 
				// Command did not succeed
				return TonometerError.TONOMETER_COMMAND_FAILED;
			}

			// Set the values in the description
			if (trueFalse)
				Description.RentalStatus = new TonometerDescription.RentalMode(true, rentalEnd);
			else
				Description.RentalStatus = new TonometerDescription.RentalMode(false, rentalEnd);
			return TonometerError.TONOMETER_NO_ERROR;
		}

		/// <summary>
		/// Read the hide mode status from the device.
		/// </summary>
		/// <returns>Error code of the action.</returns>
		public TonometerError ReadHideMode() {
			Tonometer.TonometerResponse<Dictionary<string, object>> res = _controller?.ReadHideMode();

			if (_controller == null || res.Deactivated) {
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			if (!res.Success) {
				return TonometerError.TONOMETER_COMMAND_FAILED;
			}

			// Same rule as rental mode: a HOME model without internet keeps its old hide status.
			if (Description.Model != DeviceType.JalmebexHome || ApplicationLogic.IsInternetConnected)
			{
				Description.HideStatus = ((string)res.Data["hideMode"]).Equals("ON") ? true : false;
			}

			return TonometerError.TONOMETER_NO_ERROR;
		}

		public TonometerError SetHideMode(bool trueFalse)
		{
			var res = _controller?.SetHideMode(trueFalse);

			if (_controller == null || res.Deactivated) {
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			if (!res.Success) { 
				// Command did not succeed
				return TonometerError.TONOMETER_COMMAND_FAILED;
			}

			// Set the values in the description
			if (trueFalse)
				Description.HideStatus = true;
			else
				Description.HideStatus = false;
			return TonometerError.TONOMETER_NO_ERROR;
		}

		/// <summary>
		/// Read the device info from the device.
		/// </summary>
		/// <returns>Error code of the action.</returns>
		public TonometerError UpdateDeviceInfo() {
			Tonometer.TonometerResponse<Dictionary<string, object>> res = _controller?.GetDeviceInfo();
			// A failed read is reported as deactivation, not as a failed command.
			if (_controller == null || res.Deactivated || !res.Success) {
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			DeviceType TonometerModel = (DeviceType)res.Data["model"];
			// If disposable pen samples were read before the appset, they should be discarded.
			if (ConnectionType == Connections.ConnectionType.USB && TonometerModel == DeviceType.JalmeBexDisposablePen) {
				Description.Serial = null;
				_controller = null;
				OnPropertyChanged("Description");
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			Description.Software = (string)res.Data["firmware"];
			Description.Model = TonometerModel;
			OnPropertyChanged("Description");

			// Success still depends on serial, firmware and model being filled in. An unknown or
			// error model gives TONOMETER_MODEL_IS_NULL.
			return IsTonometerDescriptionValid();
		}

		/// <summary>
		/// Update the tonometer time to the device.
		/// </summary>
		/// <returns>Error code of the action.</returns>
		public TonometerError UpdateTime() {
			Logger.Info("Checking tonometer device time");
			Tonometer.TonometerResponse<DateTimeOffset> timeRes = _controller?.GetDeviceDateTime();
			if ((this._controller == null) || timeRes.Deactivated) {
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			Description.LastDeviceTime = timeRes.Data;

			DateTimeOffset now = DateTimeOffset.Now;
			// Example: a device clock 5 seconds behind gives a delta of 5, so the time is
			// rewritten. A delta of 2 or less leaves it alone.
			double delta = Math.Abs((now - Description.LastDeviceTime).TotalSeconds);
			if (delta > 2) { // Update if off by more than 2 seconds

				Logger.Info("Tonometer time incorrect, delta: " + delta + " seconds. Updating device time..");

				// The PRO model is given an explicit format that includes the UTC offset. Other
				// models get null as the format.
				if (Description.Model == DeviceType.JalmebexPro) {
					_controller.SetDeviceDateTime(now.DateTime, "yyyy'-'MM'-'ddTHH':'mm':'sszzz");
				} else {
					_controller.SetDeviceDateTime(now.DateTime, null);
				}

				Logger.Info("Updated device time to " + now.ToLocalTime().ToString());

				if (_controller == null || timeRes.Deactivated) {
					// Device deactivated
					return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
				}

				// This records the old and new time as "old --> new" for display. Hide, show,
				// clear and load reset it to null.
				Description.TimeUpdated = timeRes.Data.ToString() + " --> " + now.ToLocalTime().ToString();
				OnPropertyChanged("Description");
			} else {
				Logger.Info("Tonometer device time is correct, no need to update");
			}

			return TonometerError.TONOMETER_NO_ERROR;
		}
		

		/// <summary>
		/// Read device data
		/// </summary>
		/// <returns>Error code of the action.</returns>
		public TonometerError ReadMeasurements() {
			Tonometer.TonometerResponse<List<TonometerMeasurement>> res = null;
			// Disposable pen reads pass 100 as the second argument; all other models pass -1.
			if (Description.Model == DeviceType.JalmeBexDisposablePen) {
				res = _controller?.GetMeasurementsUntil(Description.LastReadTimeStamp, 100);
			} else {
				res = _controller?.GetMeasurementsUntil(Description.LastReadTimeStamp, -1);
			}

			if (_controller == null || res.Deactivated) {
				// Device deactivated
				return TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION;
			}

			List<TonometerMeasurement> measurements = res.Data;
			// An empty read leaves the description and LastReadTimeStamp unchanged.
			if (measurements.Count == 0) {
				return TonometerError.TONOMETER_NO_NEW_MEASUREMENTS;
			}

			Description.AddMeasurements(measurements);
			OnPropertyChanged("Description");
			
			return TonometerError.TONOMETER_NO_ERROR;
		}

		/// <summary>
		/// Description of the tonometer.
		/// </summary>
		public TonometerDescription Description { get; private set; } = new TonometerDescription(TonometerDescription.NULL_DESCRIPTION);

		public TonometerDevice(Tonometer.TonometerController controller) {
			this._controller = controller;

			if (controller == null) {
				// The storage is static, so every device instance asks the same storage for its
				// description.
				this.Description = _tonometerDescriptionStorage.GetDescription(TonometerDescription.NULL_DESCRIPTION);
			} else {
				this.Description = _tonometerDescriptionStorage.GetDescription(controller.SerialNumber);
			}

			// Subscribe before Load so updates raised from here on reach this device.
			Description.DescriptionUpdated += DescriptionUpdated;
			Description.Load();

			OnPropertyChanged("Description");
		}

		private void DescriptionUpdated(object sender, EventArgs e) {
			OnPropertyChanged("Description");
		}

		/// <summary>
		/// Controller of the connected device.
		/// </summary>
		private Tonometer.TonometerController _controller;
		private static TonometerDescriptionStorage _tonometerDescriptionStorage = new TonometerDescriptionStorage();

		internal void ClearMeasurements(bool immediately) {
			_controller?.ClearMeasurements();
			if (immediately) {
				Description.ClearMeasurementsImmediately();
			} else {
				// This only marks measurements as deleted. They stay in the list until Unload runs
				// on deactivation.
				Description.ClearMeasurements();
			}
			// Neither clear method on the description raises DescriptionUpdated, so the
			// notification has to be raised here.
			OnPropertyChanged("Description");
		}
	}
}
