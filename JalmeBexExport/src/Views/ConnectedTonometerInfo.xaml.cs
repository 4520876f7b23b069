/*
 * User control that shows a connected device's serial, whether it supports BLE and its connection
 * type, all held as dependency properties that the host sets. The control is its own DataContext,
 * so its XAML binds to these properties. CopySerialCommand raises the bubbling CopySerial routed
 * event and leaves the actual copying to whichever ancestor handles that event.
 */
using Jalmebex.Connections;
using Jalmebex.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalmebex.Views
{
    /// <summary>
    /// Logique d'interaction pour ConnectedTonometerInfo.xaml
    /// </summary>
    public partial class ConnectedTonometerInfo : UserControl
    {
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static readonly RoutedEvent CopySerialEvent = EventManager.RegisterRoutedEvent("CopySerial", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ConnectedTonometerInfo));

        /// <summary>
        /// Defaults are a null serial, no BLE support, and the enum's default value for the
        /// connection type.
        /// </summary>
        public static readonly DependencyProperty SerialProperty = DependencyProperty.Register("Serial", typeof(string), typeof(ConnectedTonometerInfo), new PropertyMetadata(default(string)));

        public static readonly DependencyProperty IsBleSupportedProperty = DependencyProperty.Register("IsBleSupported", typeof(bool), typeof(ConnectedTonometerInfo), new PropertyMetadata(false));

        public static readonly DependencyProperty ConnectionTypeProperty = DependencyProperty.Register("ConnectionType", typeof(ConnectionType), typeof(ConnectedTonometerInfo), new PropertyMetadata(default(Connections.ConnectionType)));

        public event RoutedEventHandler CopySerial
        {
            add { AddHandler(CopySerialEvent, value); }
            remove { RemoveHandler(CopySerialEvent, value); }
        }

        public string Serial { get { return (string)GetValue(SerialProperty); } set { SetValue(SerialProperty, value); } }

        public bool IsBleSupported { get { return (bool)GetValue(IsBleSupportedProperty); } set { SetValue(IsBleSupportedProperty, value); } }

        public ConnectionType ConnectionType { get { return (ConnectionType)GetValue(ConnectionTypeProperty); } set { SetValue(ConnectionTypeProperty, value); } }

        public event PropertyChangedEventHandler PropertyChanged;


        public ICommand CopySerialCommand { get; set; }

        #region Constructeur


        public ConnectedTonometerInfo()
        {
            InitializeComponent();

            // Setting DataContext to the control itself makes bindings inside its content read
            // these properties. It also replaces any DataContext the host sets on this element.
            this.DataContext = this;
            // The command parameter is ignored. The event carries no data, so a handler reads
            // Serial from the source control.
            CopySerialCommand = new DelegateCommand<object>(
                (o) =>
                {
                    RaiseEvent(new RoutedEventArgs(CopySerialEvent));
                }
            );
        }

        #endregion
    }
}
