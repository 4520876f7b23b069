/*
 * Modal dialog that collects a six-digit pairing PIN for the device serial it is given, then shows
 * the pairing outcome. Once loaded, it finds the PIN box and an underline canvas inside the
 * StatusDisplay template and draws one line per allowed character. Typing accepts digits only,
 * moves a highlighted next slot, and enables OK only for exactly six digits. OK sets State to
 * WAITING_RESULT, raises the PinProvided event for a listener that does the pairing, and starts a
 * 20-second watchdog. The listener reports back through PairingEnded, and for a non-critical
 * result the dialog closes three seconds later with success as its DialogResult.
 */
using Jalmebex.Connections;
using Jalmebex.ViewModels;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Jalmebex.Views
{
    /// <summary>
    /// Interaction logic for BlePinDialog.xaml
    /// </summary>
    public partial class BlePinDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no argument is given, the calling member's name is used as the property name.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] String propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Serial { get; private set; }

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes. It is also
        /// called from background tasks (the watchdog), not only from the UI thread.
        /// </summary>
        public PairingDialogState State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    RaisePropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Both events are registered as bubbling routed events, and the add and remove accessors
        /// below attach their handlers to this window.
        /// </summary>
        public static readonly RoutedEvent TryAgainEvent = EventManager.RegisterRoutedEvent("TryAgain", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BlePinDialog));

        public static readonly RoutedEvent PinProvidedEvent = EventManager.RegisterRoutedEvent("PinProvided", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BlePinDialog));

        public event RoutedEventHandler TryAgain
        {
            add { AddHandler(TryAgainEvent, value); }
            remove { RemoveHandler(TryAgainEvent, value); }
        }

        public event RoutedEventHandler PinProvided
        {
            add { AddHandler(PinProvidedEvent, value); }
            remove { RemoveHandler(PinProvidedEvent, value); }
        }

        public ICommand TryAgainCommand { get; set; }

        #region Constructeur

        /// <summary>
        /// Underline styles: the next slot is white and drawn at _nextStrokeThickness, filled slots
        /// are black, and empty slots are gray. Filled and empty slots both use thickness 1.
        /// </summary>
        private Brush _brushNext = Brushes.White;
        private Brush _brushFilled = Brushes.Black;
        private Brush _brushUnfilled = Brushes.Gray;

        private int _nextStrokeThickness = 3;

        public BlePinDialog(string serial)
        {
            Serial = serial;

            InitializeComponent();

            this.DataContext = this;
            // The box is focused before TryAgain is raised, so it is ready for a new entry when
            // listeners react. _pinAnswer is set only in the Loaded handler.
            TryAgainCommand = new DelegateCommand<object>(
                (o) =>
                {
                    _pinAnswer.Focus();
                    RaiseEvent(new RoutedEventArgs(TryAgainEvent));
                }
            );

            // These controls live inside StatusDisplay's control template, so they can only be
            // found after the template has been applied at load time. Any exception during the
            // lookup is caught and ignored.
            this.Loaded += (s, e) =>
            {
                try
                {
                    var template = StatusDisplay.Template;
                    _pinAnswer = (TextBox)template.FindName("PinAnswer", StatusDisplay);
                    _pinAnswer.Focus();
                    _pinCanvas = (Canvas)template.FindName("PinUnderlineCanvas", StatusDisplay);
                    // MaxLength of the PIN box decides how many underline slots are drawn.
                    InitializeLines(_pinAnswer.MaxLength);

                }
                catch(Exception) { }
            };
        }

        #endregion
        private int _nextIndex = 0;

        private TextBox _pinAnswer;
        private Canvas _pinCanvas;
        /// <summary>
        /// A new event is created on each OK click. PairingEnded signals it so that the watchdog
        /// does not report a timeout.
        /// </summary>
        private AutoResetEvent _pairingEnded;
        private PairingDialogState _state;

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            State = PairingDialogState.WAITING_RESULT;
            _pairingEnded = new AutoResetEvent(false);
            RaiseEvent(new RoutedEventArgs(PinProvidedEvent));
            Task.Run(() =>
            {
                // Waits up to 20000 ms. If PairingEnded has not signalled by then, State becomes
                // RESULT_CRITICAL, set from this worker thread.
                if (!_pairingEnded.WaitOne(20000))
                {
                    State = PairingDialogState.RESULT_CRITICAL;
                }
            });
        }

        public void PairingEnded(ConnectionError error)
        {
            // The signal is sent first so the watchdog stops whatever the outcome. It uses a null
            // check because this method can run before any OK click has created the event.
            _pairingEnded?.Set();
            // A critical pairing failure overrides any current state and returns without setting
            // DialogResult, so the dialog stays open.
            if (error == ConnectionError.ERROR_CRITICAL_PAIRING_FAILED)
            {
                State = PairingDialogState.RESULT_CRITICAL;
                return;
            }
            // Other results are ignored unless the dialog is still waiting, for example after the
            // watchdog has already switched to RESULT_CRITICAL.
            if (State != PairingDialogState.WAITING_RESULT)
                return;

            bool noError = (error == ConnectionError.NO_ERROR);
            State = noError ? PairingDialogState.RESULT_DONE : PairingDialogState.RESULT_ERROR;
            // The outcome stays visible for three seconds. DialogResult must then be set on the UI
            // thread, so the assignment goes through the dispatcher, and assigning it closes the
            // modal dialog.
            Task.Run(async () =>
            {
                await Task.Delay(3000);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DialogResult = noError;
                }, System.Windows.Threading.DispatcherPriority.Normal);
            });
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Existing text is selected so that a newly typed PIN replaces it.
            _pinAnswer.SelectAll();
            _pinAnswer.Focus();
        }

        public string Answer => _pinAnswer.Text;

        /// <summary>
        /// With spacing 3, width 8 and startX 10, line i runs from x = 10 + 11i to 18 + 11i, giving
        /// 10–18, 21–29, 32–40 and so on, all at y 0. Afterwards the first line is restyled as the
        /// next slot, so nLines must be at least 1.
        /// </summary>
        private void InitializeLines(int nLines)
        {
            var spacing = 3;
            var width = 8;
            var startX = 10;

            for (int i = 0; i < nLines; i++)
            {
                Line line = new Line();
                line.Stroke = _brushUnfilled;
                line.X1 = startX + ((width + spacing) * i);
                line.X2 = line.X1 + width;
                line.Y1 = 0;
                line.Y2 = 0;
                line.StrokeThickness = 1;
                _pinCanvas.Children.Add(line);
            }
            (_pinCanvas.Children[0] as Line).Stroke = _brushNext;
            (_pinCanvas.Children[0] as Line).StrokeThickness = _nextStrokeThickness;
        }

        /// <summary>
        /// A change may add or remove several characters at once (a selection deleted or typed
        /// over), so _nextIndex moves one line at a time until it equals the text length.
        /// </summary>
        private void PinInputChanged(object sender, TextChangedEventArgs e)
        {
            var regex = new Regex("^\\d{6}$");
            // When the text grows, each newly covered slot becomes filled, and the slot after it
            // becomes the next slot if it is below MaxLength. For example, going from 0 to 3
            // characters runs three times and leaves _nextIndex at 3.
            while (_pinAnswer.Text.Length > _nextIndex)
            {
                (_pinCanvas.Children[_nextIndex] as Line).Stroke = _brushFilled;
                (_pinCanvas.Children[_nextIndex] as Line).StrokeThickness = 1;
                _nextIndex++;
                if (_nextIndex < _pinAnswer.MaxLength)
                {
                    (_pinCanvas.Children[_nextIndex] as Line).StrokeThickness = _nextStrokeThickness;
                    (_pinCanvas.Children[_nextIndex] as Line).Stroke = _brushNext;
                }
            }
            // When the text shrinks, the current next slot reverts to empty, unless _nextIndex has
            // reached MaxLength and no such slot exists. The slot before it then becomes the next
            // slot.
            while (_pinAnswer.Text.Length < _nextIndex)
            {
                if (_nextIndex < _pinAnswer.MaxLength)
                {
                    (_pinCanvas.Children[_nextIndex] as Line).StrokeThickness = 1;
                    (_pinCanvas.Children[_nextIndex] as Line).Stroke = _brushUnfilled;
                }
                _nextIndex--;
                (_pinCanvas.Children[_nextIndex] as Line).Stroke = _brushNext;
                (_pinCanvas.Children[_nextIndex] as Line).StrokeThickness = _nextStrokeThickness;
            }
            // OK is enabled only for exactly six digits, whatever the box's MaxLength is.
            btnDialogOk.IsEnabled = regex.IsMatch(_pinAnswer.Text);
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Marking the input as handled rejects any typed text that contains a non-digit, so
            // only digits reach the box through typing.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
