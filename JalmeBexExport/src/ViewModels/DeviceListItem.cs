using System.Collections.Generic;

namespace Jalmebex.ViewModels {
	/// <summary>
	/// Device ListItem that represents either a device receiving over bluetooth or usb.
	/// </summary>
	public class DeviceListItem : PropertyChangedBase {
		/// <summary>
		/// The state dictionary is stored as given. IsConnected, IsUnpairable and
		/// IsConnectionInitialized read keys from it.
		/// </summary>
		public DeviceListItem(string name, string id, Connections.ConnectionType type, IReadOnlyDictionary<string, bool> state, Tonometer.TonometerController controller) {
			Name = name;
			Id = id;
			ConnectionType = type;
			State = state;
			Controller = controller;
		}

		/// <summary>
		/// List of open connection requests to this device.
		/// </summary>
		private readonly List<Connections.Connection.ConnectionRequestCode> _requests = new List<Connections.Connection.ConnectionRequestCode>();
		/// <summary>
		/// Lock for the open requests.
		/// </summary>
		private readonly object _requestsLock = new object();

		/// <summary>
		/// Add a connection request to the list.
		/// </summary>
		/// <param name="request">Connection request to add.</param>
		public void AddRequest(Connections.Connection.ConnectionRequestCode request) {
			lock (_requestsLock) {
				_requests.Add(request);
			}
		}

		/// <summary>
		/// Remove a connection request from the list.
		/// </summary>
		/// <param name="request">Connection request to remove.</param>
		/// <returns>True if after removal no connection requests are open anymore, false otherwise.</returns>
		public bool RemoveRequest(Connections.Connection.ConnectionRequestCode request) {
			// List.Remove only takes out the first matching entry. A request added twice must be
			// removed twice before the result becomes true.
			lock (_requestsLock) {
				_requests.Remove(request);

				return _requests.Count == 0;
			}
		}

		/// <summary>
		/// Check the connection requests to this device.
		/// </summary>
		/// <returns>True if no connection requests are open.</returns>
		public bool HasNoOpenRequests() {
			// This returns true when the list is empty, the same test RemoveRequest uses for its
			// result.
			lock (_requestsLock) {
				return _requests.Count == 0;
			}
		}
		
		/// <summary>
		/// Amount of connection reqests to this device.
		/// </summary>
		/// <returns>Amount of connection requests.</returns>
		public int RequestCount() {
			lock (_requestsLock) {
				return _requests.Count;
			}
		}


		/// <summary>
		/// Lock for device status.
		/// </summary>
		private readonly object _statusLock = new object();

		/// <summary>
		/// Status of the device.
		/// </summary>
		private TonometerStatus _status;
		/// <summary>
		/// Status of the device.
		/// </summary>
		public TonometerStatus Status {
			get {
				lock (_statusLock) {
					return _status;
				}
			}
			set {
				bool changed = false;
				lock (_statusLock) {
					if (_status != value) {
						_status = value;
						changed = true;
					}
				}

				// The event is raised outside the lock, so handlers never run while the lock is
				// held. It is raised only on an actual change.
				if (changed)
					OnPropertyChanged("Status");
			}
		}

		/// <summary>
		/// Change the status of the device only if the current status is the same as previous.
		/// </summary>
		/// <param name="status">New status.</param>
		/// <param name="previous">Status which must precede new status.</param>
		/// <returns>True if status was actually updated.</returns>
		public bool ChangeStatusIf(TonometerStatus status, TonometerStatus previous) {
			bool updated = false;

			lock (_statusLock) {
				if (_status == previous) {
					_status = status;
					updated = true;
				}
			}

			// Status change is raised even when the compare failed and nothing was written.
			// Callers should use the return value, not the event.
			OnPropertyChanged("Status");

			return updated;
		}

		public Tonometer.TonometerController Controller { get; set; }

		/// <summary>
		/// Dictronary holding the state of the device.
		/// </summary>
		public IReadOnlyDictionary<string, bool> State { get; private set; }

		/// <summary>
		/// Update additional information about the device.
		/// </summary>
		public void UpdateInfo(IReadOnlyDictionary<string, bool> state) {
			// The getters read the State dictionary, so the new one is stored before the
			// notifications.
			State = state;
			OnPropertyChanged("IsConnectionInitialized");
			OnPropertyChanged("IsUnpairable");
		}

		/// <summary>
		/// Is the device connected?
		/// </summary>
		public bool IsConnected => State["connected"];

		/// <summary>
		/// CAN the device be unpaired?
		/// </summary>
		public bool IsUnpairable => (_connectionType == Connections.ConnectionType.BLE) && State["paired"];

		/// <summary>
		/// Is the connection initialized?
		/// </summary>
		public bool IsConnectionInitialized {
			get {
				// USB connections count as initialized without pairing. Only Bluetooth depends on
				// the "paired" flag.
				if (_connectionType == Connections.ConnectionType.USB)
					return true;
				if (_connectionType == Connections.ConnectionType.BLE) {
					return State["paired"];
				}
				return false;
			}
		}

		/// <summary>
		/// Name of the device.
		/// </summary>
		private string _name = "";
		/// <summary>
		/// Name of the device.
		/// </summary>
		public string Name {
			get {
				return _name;
			}
			set {
				_name = value;
				OnPropertyChanged("Name");
			}
		}

		/// <summary>
		/// Connection type of the device.
		/// </summary>
		private Connections.ConnectionType _connectionType;
		/// <summary>
		/// Connection type of the device.
		/// </summary>
		public Connections.ConnectionType ConnectionType {
			get {
				return _connectionType;
			}
			set {
				_connectionType = value;
				OnPropertyChanged("ConnectionType");
			}
		}

		/// <summary>
		/// Serial number of the device.
		/// </summary>
		public string Id { get; }
	}
}
