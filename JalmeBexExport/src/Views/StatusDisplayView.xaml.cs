/*
 * Shows device and connection status in a user control. State, progress, clinic, login URL,
 * serial, UWP support and a hosted InnerContent are exposed as dependency properties for the host
 * to set or bind. Four buttons reach the host as bubbling routed events. The XAML binds to
 * commands, which the constructor builds so that each one raises its routed event from this
 * control. Because the control is its own DataContext, the XAML's bindings resolve against these
 * properties.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalmebex.Views
{
    /// <summary>
    /// Interaction logic for StatusDisplayView.xaml
    /// </summary>
    public partial class StatusDisplayView : UserControl
    {
        /// <summary>
        /// The property system calls Callback on every change of State, passing this control as d
        /// and the old and new values in e.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(State), typeof(StatusDisplayView), new PropertyMetadata(Callback));
        public static readonly DependencyProperty PreviousStatusMessageProperty = DependencyProperty.Register("PreviousStatusMessage", typeof(string), typeof(StatusDisplayView));
        /// <summary>
        /// Progress defaults to 0 and is stored exactly as given, with no coercion or range check.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(StatusDisplayView));
        public static readonly DependencyProperty ClinicProperty = DependencyProperty.Register("Clinic", typeof(string), typeof(StatusDisplayView));
        public static readonly DependencyProperty LoginURLProperty = DependencyProperty.Register("LoginURL", typeof(string), typeof(StatusDisplayView));
        public static readonly DependencyProperty SerialProperty = DependencyProperty.Register("Serial", typeof(string), typeof(StatusDisplayView));
        /// <summary>
        /// UwpSupported defaults to false until the host sets it.
        /// </summary>
        public static readonly DependencyProperty UwpSupportedProperty = DependencyProperty.Register("UwpSupported", typeof(bool), typeof(StatusDisplayView));
        /// <summary>
        /// Shown between the status rows and the posting prompt. The control's own Content is the
        /// layout itself, so the hosted view is given here instead.
        /// </summary>
        public static readonly DependencyProperty InnerContentProperty = DependencyProperty.Register("InnerContent", typeof(object), typeof(StatusDisplayView));

        /// <summary>
        /// The add and remove accessors forward to the routed event, so a handler attached with +=
        /// and one attached by name in an ancestor's XAML land in the same handler store.
        /// </summary>
        public event RoutedEventHandler CopySerial
        {
            add { AddHandler(CopySerialEvent, value); }
            remove { RemoveHandler(CopySerialEvent, value); }
        }
        /// <summary>
        /// With Bubble routing, the event starts at this control and climbs through each ancestor.
        /// Any handler that sets Handled stops ancestors further up from seeing it.
        /// </summary>
        public static readonly RoutedEvent CopySerialEvent = EventManager.RegisterRoutedEvent("CopySerial", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusDisplayView));

        public event RoutedEventHandler OpenClinic
        {
            add { AddHandler(OpenClinicEvent, value); }
            remove { RemoveHandler(OpenClinicEvent, value); }
        }
        public static readonly RoutedEvent OpenClinicEvent = EventManager.RegisterRoutedEvent("OpenClinic", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusDisplayView));


        public event RoutedEventHandler UnpairDevice
        {
            add { AddHandler(UnpairDeviceEvent, value); }
            remove { RemoveHandler(UnpairDeviceEvent, value); }
        }
        public static readonly RoutedEvent UnpairDeviceEvent = EventManager.RegisterRoutedEvent("UnpairDevice", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusDisplayView));


        public event RoutedEventHandler PostMeasurements
        {
            add { AddHandler(PostMeasurementsEvent, value); }
            remove { RemoveHandler(PostMeasurementsEvent, value); }
        }
        public static readonly RoutedEvent PostMeasurementsEvent = EventManager.RegisterRoutedEvent("PostMeasurements", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusDisplayView));



        /// <summary>
        /// The body is empty, so a change of State has no effect here beyond storing the value and
        /// notifying bindings.
        /// </summary>
        public static void Callback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        public State State
        {
            get => (State)GetValue(StateProperty);
            set => SetValue(StateProperty, value);
        }
        public string PreviousStatusMessage
        {
            get => (string)GetValue(PreviousStatusMessageProperty);
            set => SetValue(PreviousStatusMessageProperty, value);
        }


        public int Progress
        {
            get => (int)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public string Clinic
        {
            get => (string)GetValue(ClinicProperty);
            set => SetValue(ClinicProperty, value);
        }

        public string LoginURL
        {
            get => (string)GetValue(LoginURLProperty);
            set => SetValue(LoginURLProperty, value);
        }

        public string Serial
        {
            get => (string)GetValue(SerialProperty);
            set => SetValue(SerialProperty, value);
        }

        public bool UwpSupported
        {
            get => (bool)GetValue(UwpSupportedProperty);
            set => SetValue(UwpSupportedProperty, value);
        }

        public object InnerContent
        {
            get => GetValue(InnerContentProperty);
            set => SetValue(InnerContentProperty, value);
        }

        /// <summary>
        /// These are assigned once in the constructor, before InitializeComponent, as they raise no
        /// change notification and the XAML's bindings read them while it runs.
        /// </summary>
        public System.Windows.Input.ICommand CopySerialCommand { get; set; }
        public System.Windows.Input.ICommand PostMeasurementsCommand { get; set; }
        public System.Windows.Input.ICommand OpenClinicCommand { get; set; }
        public System.Windows.Input.ICommand UnpairCommand { get; set; }

        public StatusDisplayView()
        {

            // Each command ignores its parameter o and only raises the matching routed event, with
            // this control as its source. Whatever acts on the click has to subscribe to the
            // event.
            CopySerialCommand = new ViewModels.DelegateCommand<object>(o => { RaiseEvent(new RoutedEventArgs(CopySerialEvent)); });
            PostMeasurementsCommand = new ViewModels.DelegateCommand<object>(o => { RaiseEvent(new RoutedEventArgs(PostMeasurementsEvent)); });
            OpenClinicCommand = new ViewModels.DelegateCommand<object>(o => { RaiseEvent(new RoutedEventArgs(OpenClinicEvent)); });
            // UnpairCommand raises UnpairDeviceEvent, so hosts subscribe to UnpairDevice and not
            // to an event named after the command.
            UnpairCommand = new ViewModels.DelegateCommand<object>(o => { RaiseEvent(new RoutedEventArgs(UnpairDeviceEvent)); });
            InitializeComponent();
            // This runs after InitializeComponent and replaces any inherited DataContext. As a
            // result, a host binding placed on this element's own properties without an explicit
            // source also resolves against the control.
            DataContext = this;
        }
    }
}
