using Jalmebex.EXPORT;
using Jalmebex.ViewModels;
using Jalmebex.Views;

namespace Jalmebex.AppLogic
{
    /// <summary>
    /// State of the program shown by the views; every change is announced by name.
    /// </summary>
    public class StateMachine : PropertyChangedBase
    {
        private State _state;
        private bool _uwpSupported;
        private TonometerDevice _activatedTonometer = new TonometerDevice(null);
        private int _progress;
        private Backend _backend;
        private SwUpdates _swUpdates;
        private bool _rentalPeriodExpired;
        private string _bleMacAddress;

        public State State { get => _state; set { _state = value; OnPropertyChanged("State"); } }

        public bool UwpSupported { get => _uwpSupported; set { _uwpSupported = value; OnPropertyChanged("UwpSupported"); } }

        /// <summary>
        /// The tonometer in use; an inactive device until one is activated.
        /// </summary>
        public TonometerDevice ActivatedTonometer { get => _activatedTonometer; set { _activatedTonometer = value; OnPropertyChanged("ActivatedTonometer"); } }

        /// <summary>
        /// Firmware transfer progress in percent.
        /// </summary>
        public int Progress { get => _progress; set { _progress = value; OnPropertyChanged("Progress"); } }

        public Backend Backend { get => _backend; set { _backend = value; OnPropertyChanged("Backend"); OnPropertyChanged("Clinic"); OnPropertyChanged("LoginUrl"); } }

        /// <summary>
        /// Clinic of the backend, empty when none is known.
        /// </summary>
        public string Clinic => Backend.clinicName ?? "";

        /// <summary>
        /// Login page of the backend's clinic.
        /// </summary>
        public string LoginUrl => Backend.loginUrl;

        /// <summary>
        /// Updates offered by the cloud; null when none is known.
        /// </summary>
        public SwUpdates SwUpdates { get => _swUpdates; set { _swUpdates = value; OnPropertyChanged("SwUpdates"); } }

        public bool RentalPeriodExpired { get => _rentalPeriodExpired; set { _rentalPeriodExpired = value; OnPropertyChanged("RentalPeriodExpired"); } }

        public string BleMacAddress { get => _bleMacAddress; set { _bleMacAddress = value; OnPropertyChanged("BleMacAddress"); } }
    }

    /// <summary>
    /// Latest client and per-model firmware updates offered by the cloud.
    /// </summary>
    public class SwUpdates
    {
        public Update ClientUpdate { get; set; }
        public Update JalmebexHomeUpdate { get; set; }
        public Update JalmebexProUpdate { get; set; }
        public Update JalmebexIC200Update { get; set; }
        public Update JalmebexHome2Update { get; set; }
    }
}
