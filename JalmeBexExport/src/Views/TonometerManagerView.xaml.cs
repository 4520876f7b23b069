/*
 * A WPF user control that lists tonometers reported by a ConnectionProvider and pairs, connects,
 * disconnects or unpairs whichever one the user selects. After the control loads, Initialize
 * creates the provider, and its events arrive through OnConnectionStatusChanged and
 * OnInterfaceStatusChanged under one lock. Those events are dispatched to handlers that add,
 * remove or update DeviceListItem entries in Tonometers on the UI thread. Selection changes run
 * the device requests as background tasks, which write each status back through the dispatcher. A
 * BLE PIN dialog passes the user's answer to the PinProvider used by the pairing request. A
 * placeholder item, DEFAULT_SELECTION, sits first in the list and stands for "nothing selected".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Jalmebex.Commands;
using Jalmebex.Connections;
using Jalmebex.Connections.Connection;
using Jalmebex.Connections.ConnectionManager;
using Jalmebex.Connections.InterfaceListener;
using Jalmebex.Tonometer;
using Jalmebex.Views;
using Jalmebex.ViewModels;
using Jalmebex.Res;

namespace Jalmebex.Views
{
    public partial class TonometerManagerView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every connect attempt; passed to a controller's TryInitialize when that
        /// controller is not yet initialized.
        /// </summary>
        private readonly TonometerControllerFactory _factory = new TonometerControllerFactory();
        /// <summary>
        /// Lock taken by both provider event handlers, so status and interface events are handled
        /// one at a time.
        /// </summary>
        private readonly object synchronizer = new object();
        /// <summary>
        /// Placeholder entry with a null Id and no controller; its state marks it paired and not
        /// connected. Code throughout compares selections to this instance by reference, so it must
        /// stay a single shared object.
        /// </summary>
        private readonly DeviceListItem DEFAULT_SELECTION = new DeviceListItem(LocalizedResources.SelectBleDevice, null, default(ConnectionType), new Dictionary<string, bool> { { "connected", false }, { "paired", true } }, null);
        /// <summary>
        /// Created anew for each pairing attempt in ConnectTonometer and then fed by the PIN
        /// dialog's events, so it always belongs to the latest pairing request.
        /// </summary>
        private PinProvider _pinCollector;
        /// <summary>
        /// Last item that OnSelectionChanged handled, kept so that the next change can disconnect
        /// it.
        /// </summary>
        private DeviceListItem _previouslySelectedTonometer;
        private DeviceListItem _selectedTonometer;
        private ConnectionProvider _connectionProvider;
        private BlePinDialog _pairingWindow;
        /// <summary>
        /// Both start true, so no Bluetooth warning is shown before the first interface event
        /// arrives.
        /// </summary>
        private bool _btEnabledOnWindows = true;
        private bool _bleAdapterFound = true;
        public ObservableCollection<DeviceListItem> Tonometers { get; set; } = new ObservableCollection<DeviceListItem>();
        public DeviceListItem SelectedTonometer
        {
            get { return _selectedTonometer; }

            set
            {
                // The notification below is raised even when the value is unchanged, so bindings
                // refresh on every assignment, including re-assigning the placeholder.
                if (_selectedTonometer != value)
                {
                    _selectedTonometer = value;
                }
                OnNotifyPropertyChanged("SelectedTonometer");
            }
        }
        public void OnNotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Defaults to false. Initialize reads it once, so it must be set before the control loads
        /// to enable BLE.
        /// </summary>
        public static readonly DependencyProperty UwpSupportedProperty = DependencyProperty.Register("UwpSupported", typeof(bool), typeof(TonometerManagerView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public bool UwpSupported
        {
            get { return (bool)GetValue(UwpSupportedProperty); }
            set { SetValue(UwpSupportedProperty, value); }
        }

        /// <summary>
        /// Set by OnSelectionChanged to whether the current selection is a USB device; it notifies
        /// only on real changes.
        /// </summary>
        public bool IsUsbDeviceConnected
        {
            get { return _isUsbDeviceConnected; }

            set
            {
                if (_isUsbDeviceConnected != value)
                {
                    _isUsbDeviceConnected = value;
                    OnNotifyPropertyChanged("IsUsbDeviceConnected");
                }
            }
        }
        public bool BleAdapterFound
        {
            get { return _bleAdapterFound; }
            set
            {
                if (_bleAdapterFound != value)
                {
                    _bleAdapterFound = value;
                    OnNotifyPropertyChanged("BleAdapterFound");
                }
            }
        }
        private bool btDisabledMsgPending = false;
        private Timer btStateTimer;
        private bool _isUsbDeviceConnected;

        /// <summary>
        /// This runs on a timer thread 2 s after Bluetooth was reported off. The balloon shows only
        /// if the adapter exists, Bluetooth is still off and btDisabledMsgPending is still set.
        /// Clearing btDisabledMsgPending lets the next disable start the timer again.
        /// </summary>
        private void OnShowBtDisabledMsg(object source, ElapsedEventArgs e)
        {
            if (BleAdapterFound && !BtEnabledOnWindows && btDisabledMsgPending)
            {
                // The timer raises Elapsed on a thread-pool thread, so the main window and its
                // tray icon are reached through the UI dispatcher. The balloon times out after
                // 5000 ms and has an empty title.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mw = (MainWindow)Application.Current.MainWindow;
                    mw.tray.Visible = true;
                    mw.ShowInTaskbar = true;
                    mw.tray.ShowBalloonTip(5000, "", Extensions.Extensions.GetLocalizedString("btDisabledOnWindowsCaption"), System.Windows.Forms.ToolTipIcon.Warning);
                    btDisabledMsgPending = false;
                });
            }
        }
        public bool BtEnabledOnWindows
        {
            get { return _btEnabledOnWindows; }
            set
            {
                if (_btEnabledOnWindows != value)
                {
                    _btEnabledOnWindows = value;
                    OnNotifyPropertyChanged("BtEnabledOnWindows");
                    // The one-shot timer is created once and reused. Turning Bluetooth back on
                    // clears btDisabledMsgPending, so a pending tick shows nothing.
                    if (!_btEnabledOnWindows && !btDisabledMsgPending)
                    {
                        if (btStateTimer == null)
                        {
                            btStateTimer = new Timer(2000);
                            btStateTimer.Elapsed += OnShowBtDisabledMsg;
                            btStateTimer.AutoReset = false;
                        }
                        // AutoReset is false, so each Start gives exactly one tick 2000 ms later.
                        btStateTimer.Start();
                        btDisabledMsgPending = true;
                    }
                    else
                    {
                        // Reached when Bluetooth is reported on again. A tick that is still
                        // pending then finds the flag cleared and shows nothing.
                        btDisabledMsgPending = false;

                    }
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses whatever is currently selected, including the placeholder, because this method does
        /// not check for it.
        /// </summary>
        public void UnpairSelectedTonometer()
        {
            UnpairTonometer(SelectedTonometer);
        }


        public void UnselectTonometer()
        {
            // Runs through the dispatcher so that it can be called from any thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SelectedTonometer = DEFAULT_SELECTION;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        public TonometerManagerView()
        {
            InitializeComponent();
            // XAML bindings resolve against this control's own properties, such as Tonometers and
            // SelectedTonometer.
            DataContext = this;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once. After the first Initialize, the list holds at least
            // the placeholder, so this stops a second provider from being created or the events
            // from being subscribed twice.
            if (Tonometers.Count > 0)
            {
                return;
            }
            Initialize();

            // The window's Closing event disposes the provider. This is hooked only after
            // Initialize has created it, which Dispose depends on.
            Window.GetWindow(this).Closing += (object s, CancelEventArgs a) =>
            {
                Dispose();
            };
        }


        public void Initialize()
        {
            if (UwpSupported)
            {
                // The UWP listener is used only when UwpSupported is set. USB is always used.
                _connectionProvider = new ConnectionProvider(new[] { ConnectionType.BLE, ConnectionType.USB });
            }
            else
            {
                // Without UwpSupported, no BLE devices are listed and no BLE interface events
                // arrive.
                _connectionProvider = new ConnectionProvider(new[] { ConnectionType.USB });
            }

            // The placeholder has to be in the list before Start, because USB and initialized BLE
            // devices are inserted at index 1, and Insert on an empty collection would throw.
            Tonometers.Add(DEFAULT_SELECTION);
            // Starting the previous selection at the placeholder means the first real selection
            // disconnects nothing.
            _previouslySelectedTonometer = DEFAULT_SELECTION;
            SelectedTonometer = DEFAULT_SELECTION;
            _connectionProvider.ConnectionStatusChanged += (OnConnectionStatusChanged);
            _connectionProvider.InterfaceStatusChanged += (OnInterfaceStatusChanged);
            _connectionProvider.Start();
        }

        private void ShowPinDialog(DeviceListItem item)
        {
            // The dialog gets the text after the first space in the name. For "Model 1234" that is
            // "1234". With no space, IndexOf returns -1, so the whole name is shown.
            _pairingWindow = new BlePinDialog(item.Name.Substring(item.Name.IndexOf(" ") + 1)) { Owner = System.Windows.Application.Current.MainWindow };
            _pairingWindow.TryAgain += PinDialogTryAgain;
            _pairingWindow.PinProvided += PinDialogPinProvided;
            // ShowDialog blocks until the dialog closes, so it is queued on the dispatcher rather
            // than run inside the selection handler that called this.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(
                () =>
                {
                    // A result other than true (cancel or close) answers the pairing request with
                    // an empty PIN. It also drops the selection, but only if the user has not
                    // chosen another item since.
                    if (_pairingWindow.ShowDialog() != true)
                    {
                        _pinCollector.TrySetPIN("");
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (SelectedTonometer == item)
                            {
                                SelectedTonometer = DEFAULT_SELECTION;
                            }
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    // The handlers are detached once the dialog has closed, so a later dialog's
                    // events cannot reach this request.
                    _pairingWindow.TryAgain -= PinDialogTryAgain;
                    _pairingWindow.PinProvided -= PinDialogPinProvided;
                }
                );
        }

        private void PinDialogPinProvided(object sender, RoutedEventArgs e)
        {
            // Passes the text typed in the dialog to the PinProvider that the pending PAIR_BLE
            // request holds.
            _pinCollector.TrySetPIN(_pairingWindow.Answer);
        }

        private void PinDialogTryAgain(object sender, RoutedEventArgs e)
        {
            _pinCollector.RetryHandler.Set();
        }

        /// <summary>
        /// Uses the synchronous Invoke, so the worker task waits until the status is applied. This
        /// keeps the status changes in step with the requests that follow them.
        /// </summary>
        private void ChangeTonometerStatus(DeviceListItem item, TonometerStatus status)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                item.Status = status;
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        private void DisconnectTonometer(DeviceListItem item)
        {
            // This runs on a worker because Request can block. The status is set before the
            // request, and the DISCONNECT request is recorded on the item for the duration of the
            // call.
            Task.Run(new Action(() =>
            {
                ChangeTonometerStatus(item, TonometerStatus.TONOMETER_DISCONNECTED);
                item.AddRequest(ConnectionRequestCode.DISCONNECT);
                _connectionProvider.Request(ConnectionRequestCode.DISCONNECT, item.Id);
                item.RemoveRequest(ConnectionRequestCode.DISCONNECT);
            }));
        }
        /// <summary>
        /// Pairing runs only for items whose connection is not initialized, followed by a 2 s pause
        /// before CONNECT. shouldChangeStatus records whether pairing succeeded or was skipped. If it
        /// is false, no further status is written here.
        /// </summary>
        private void ConnectTonometer(DeviceListItem item)
        {
            // Example: an uninitialized BLE item whose pairing returns an error gets status
            // PAIRING. shouldChangeStatus is then false and CONNECT is never sent, so the item
            // stays at TONOMETER_PAIRING.
            Task.Run(new Action(() =>
            {
                ConnectionError result = ConnectionError.NO_ERROR;
                if (!item.IsConnectionInitialized)
                {
                    item.AddRequest(ConnectionRequestCode.PAIR_BLE);
                    ChangeTonometerStatus(item, TonometerStatus.TONOMETER_PAIRING);
                    _pinCollector = new PinProvider();
                    result = _connectionProvider.Request(ConnectionRequestCode.PAIR_BLE, item.Id, _pinCollector);
                    // Tells the open PIN dialog, if there is one, how pairing ended.
                    _pairingWindow?.PairingEnded(result);
                    item.RemoveRequest(ConnectionRequestCode.PAIR_BLE);
                    Task.Delay(2000).Wait();
                }


                // Captured before CONNECT overwrites result, so it holds the outcome of pairing,
                // or NO_ERROR when pairing was skipped.
                bool shouldChangeStatus = result == ConnectionError.NO_ERROR;
                if (result == ConnectionError.NO_ERROR)
                {
                    item.AddRequest(ConnectionRequestCode.CONNECT);
                    ChangeTonometerStatus(item, TonometerStatus.TONOMETER_CONNECTING);

                    result = _connectionProvider.Request(ConnectionRequestCode.CONNECT, item.Id);
                }

                if (result == ConnectionError.NO_ERROR)
                {
                    // A controller is initialized only once. Later connects to the same item reuse
                    // it.
                    if (!item.Controller.Initialized)
                    {
                        // USB connections are initialized with specification S1 and all
                        // others with S2.
                        if (!item.Controller.TryInitialize(_factory, item.ConnectionType == ConnectionType.USB ? Specification.S1 : Specification.S2))
                        {
                            result = ConnectionError.ERROR_INITIALIZATION_FAILED;
                        }
                    }
                }

                // The final status is written only when RemoveRequest(CONNECT) returns true. A
                // ERROR_INITIALIZATION_FAILED from controller setup leaves the status at TONOMETER_CONNECTING.
                if (shouldChangeStatus && item.RemoveRequest(ConnectionRequestCode.CONNECT))
                {
                    if (result != ConnectionError.ERROR_INITIALIZATION_FAILED)
                    {
                        ChangeTonometerStatus(item, result == ConnectionError.NO_ERROR ? TonometerStatus.TONOMETER_CONNECTED : TonometerStatus.TONOMETER_DISCONNECTED);
                    }
                }
            }));
        }
        /// <summary>
        /// Runs on a worker because the provider request can block. The request result is not
        /// checked.
        /// </summary>
        private void UnpairTonometer(DeviceListItem item)
        {
            Task.Run(new Action(() =>
            {
                item.AddRequest(ConnectionRequestCode.UNPAIR_BLE);
                ChangeTonometerStatus(item, TonometerStatus.TONOMETER_UNPAIRING);
                _connectionProvider.Request(ConnectionRequestCode.UNPAIR_BLE, item.Id);
                // UNPAIRED is written only when RemoveRequest(UNPAIR_BLE) returns true.
                if (item.RemoveRequest(ConnectionRequestCode.UNPAIR_BLE))
                {
                    ChangeTonometerStatus(item, TonometerStatus.TONOMETER_UNPAIRED);
                }
            }));
        }

        /// <summary>
        /// Handlers are detached before the provider is disposed, so no events reach this view
        /// during shutdown.
        /// </summary>
        public void Dispose()
        {
            _connectionProvider.ConnectionStatusChanged -= (OnConnectionStatusChanged);
            _connectionProvider.InterfaceStatusChanged -= (OnInterfaceStatusChanged);
            _connectionProvider.Dispose();
        }

        private void UnpairButtonClickHandler(object sender, RoutedEventArgs e)
        {
            // Finds the row's device name in the first child of the button's parent Grid, so it
            // depends on the item template's layout. If several items share that name, the first
            // one wins.
            string name = ((((sender as Control).Parent) as Grid).Children[0] as TextBlock).Text;
            DeviceListItem item = Tonometers.FirstOrDefault(i => i.Name == name);
            if (item == null)
            {
                return;
            }
            UnpairTonometer(item);
        }

        private void HandleTonometerConnectedStatusChanged(IReadOnlyDictionary<string, bool> state, ConnectionDescription description, bool isConnected, IConnectionIO connection)
        {
            // Only disconnections are handled here. The connected status is written by
            // ConnectTonometer.
            if (isConnected == false)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DeviceListItem tonometerElement = Tonometers.FirstOrDefault(item => item.Id == description.Id);
                    // Only items currently marked CONNECTED are changed. Items in the middle of
                    // pairing or connecting keep their status.
                    if (tonometerElement != null && tonometerElement.Status == TonometerStatus.TONOMETER_CONNECTED)
                    {
                        if (tonometerElement == SelectedTonometer)
                        {
                            SelectedTonometer = DEFAULT_SELECTION;
                        }
                        tonometerElement.Status = TonometerStatus.TONOMETER_DISCONNECTED;
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        private void HandleTonometerIsPresentStatusChanged(IReadOnlyDictionary<string, bool> state, ConnectionDescription description, bool isPresent, IConnectionIO connection)
        {
            if (isPresent)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // A device whose Id is already listed is ignored, so repeated in-sight events
                    // do not add duplicates.
                    DeviceListItem item = Tonometers.FirstOrDefault(i => i.Id == description.Id);
                    if (item != null)
                    {
                        return;
                    }
                    if (item == SelectedTonometer)
                    {
                        SelectedTonometer = DEFAULT_SELECTION;
                    }
                    switch (description.Type)
                    {
                        case ConnectionType.USB:
                            {
                                // Each new item gets its own TonometerController, built from the
                                // connection that came with the event.
                                DeviceListItem device = new DeviceListItem(description.Name, description.Id, description.Type, state, new TonometerController(connection, description.Type));
                                device.PropertyChanged += TonometerPropertyChanged;
                                // Inserting at 1 keeps the placeholder first. A new USB device
                                // closes any open PIN dialog and becomes the selection.
                                Tonometers.Insert(1, device);
                                _pairingWindow?.Close();
                                SelectedTonometer = device;
                            }
                            break;
                        case ConnectionType.BLE:
                            {
                                // A name containing "TA031" has that text replaced by "IC200".
                                // Otherwise "TA023" is replaced by "HOME2", so "TA031 42" becomes
                                // "IC200 42". Any other name is kept as it is.
                                DeviceListItem device = new DeviceListItem(description.Name.Contains("TA031") ? description.Name.Replace("TA031", "IC200") : description.Name.Contains("TA023") ? description.Name.Replace("TA023", "HOME2") : description.Name, description.Id, description.Type, state, new TonometerController(connection, description.Type));
                                device.PropertyChanged += TonometerPropertyChanged;
                                // BLE devices with an initialized connection go just below the
                                // placeholder. Others are added at the end.
                                if (device.IsConnectionInitialized)
                                {
                                    Tonometers.Insert(1, device);
                                }
                                else
                                {
                                    Tonometers.Add(device);
                                }
                            }
                            break;
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }
            else
            {
                // Device left sight: it is unsubscribed, deselected if selected, and removed. An
                // unknown Id is ignored.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DeviceListItem tonometerElementToRemove = Tonometers.FirstOrDefault(item => item.Id == description.Id);
                    if (tonometerElementToRemove == null)
                    {
                        return;
                    }
                    tonometerElementToRemove.PropertyChanged -= TonometerPropertyChanged;
                    if (tonometerElementToRemove == SelectedTonometer)
                    {
                        SelectedTonometer = DEFAULT_SELECTION;
                    }
                    Tonometers.Remove(tonometerElementToRemove);
                }, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }
        /// <summary>
        /// Re-raises SelectedTonometer when any property of the selected item changes, so bindings
        /// to the selected item's details refresh. Changes on other items are ignored.
        /// </summary>
        private void TonometerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((sender as DeviceListItem) == SelectedTonometer)
            {
                OnNotifyPropertyChanged("SelectedTonometer");
            }
        }
        private void HandleTonometerResettedStatusChanged(IReadOnlyDictionary<string, bool> state, ConnectionDescription description, bool isresetted)
        {
            if (isresetted)
            {
                // The result of the lambda is discarded. It only ends the update early when the Id
                // is not listed.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    DeviceListItem tonometerElementToUpdate = Tonometers.FirstOrDefault(item => item.Id == description.Id);
                    if (tonometerElementToUpdate == null)
                    {
                        return false;
                    }
                    // The status is set to CONNECTING and then to CONNECTED in one dispatcher
                    // call, so a reset item ends CONNECTED whatever its status was before.
                    tonometerElementToUpdate.Status = TonometerStatus.TONOMETER_CONNECTING;
                    tonometerElementToUpdate.Status = TonometerStatus.TONOMETER_CONNECTED;
                    return true;
                });
            }
        }

        private void HandleTonometerPairedStatusChanged(IReadOnlyDictionary<string, bool> state, ConnectionDescription description, bool isPaired)
        {
            // Runs for both pairing and unpairing. The item's state dictionary is refreshed in
            // either case.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                DeviceListItem tonometerElementToUpdate = Tonometers.FirstOrDefault(item => item.Id == description.Id);
                if (tonometerElementToUpdate == null)
                {
                    return false;
                }
                tonometerElementToUpdate.UpdateInfo(state);
                if (!isPaired)
                {
                    // On unpairing, the item is marked UNPAIRED and dropped from the selection.
                    tonometerElementToUpdate.Status = TonometerStatus.TONOMETER_UNPAIRED;
                    if (tonometerElementToUpdate == SelectedTonometer)
                    {
                        SelectedTonometer = DEFAULT_SELECTION;
                    }
                }
                return true;
            });
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusEventArgs e)
        {
            // The handlers below use the synchronous Dispatcher.Invoke, so the lock is held until
            // the UI update finishes. Events are therefore applied one at a time, in the order
            // they arrive. Property names other than the four below are ignored.
            lock (synchronizer)
            {
                switch (e.Property)
                {
                    case "paired":
                        HandleTonometerPairedStatusChanged(e.State, e.Description, e.Value);
                        break;
                    case "in-sight":
                        HandleTonometerIsPresentStatusChanged(e.State, e.Description, e.Value, e.Connection);
                        break;
                    case "connected":
                        HandleTonometerConnectedStatusChanged(e.State, e.Description, e.Value, e.Connection);
                        break;
                    case "resetted":
                        HandleTonometerResettedStatusChanged(e.State, e.Description, e.Value);
                        break;
                }
            }
        }

        private void OnInterfaceStatusChanged(object sender, InterfaceStatusChangedEventArgs e)
        {
            lock (synchronizer)
            {
                // Only BLE interface events are handled. The setters run on the event's thread,
                // and BtEnabledOnWindows may start the warning timer there.
                if ((sender as IInterfaceListener).InterfaceType == ConnectionType.BLE)
                {
                    BtEnabledOnWindows = (sender as IInterfaceListener).InterfaceEnabled;
                    BleAdapterFound = (sender as IInterfaceListener).InterfaceExists;
                    string mac = (sender as IInterfaceListener).InterfaceMac;
                    // Every BLE interface event clears a BLE selection, whether Bluetooth was
                    // turned on or off. The adapter's MAC is passed to the main window's state
                    // machine.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ((MainWindow)Application.Current.MainWindow).ApplicationLogic.StateMachine.BleMacAddress = mac;
                        if (SelectedTonometer != null && SelectedTonometer.ConnectionType == ConnectionType.BLE)
                        {
                            SelectedTonometer = DEFAULT_SELECTION;
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection resets to the placeholder and stops here. The assignment itself
            // raises a change notification.
            if (SelectedTonometer == null)
            {
                SelectedTonometer = DEFAULT_SELECTION;
                return;
            }
            IsUsbDeviceConnected = SelectedTonometer.ConnectionType == ConnectionType.USB;
            // The previous real device is disconnected and the new one connected, each on its own
            // task. Task.Run does not guarantee which request reaches the provider first.
            if (_previouslySelectedTonometer != null && _previouslySelectedTonometer != DEFAULT_SELECTION)
            {
                DisconnectTonometer(_previouslySelectedTonometer);
            }
            if (_selectedTonometer != DEFAULT_SELECTION)
            {
                // An item whose connection is not initialized needs pairing, so the PIN dialog is
                // queued before the connect task starts.
                if (!_selectedTonometer.IsConnectionInitialized)
                {
                    ShowPinDialog(_selectedTonometer);
                }
                ConnectTonometer(_selectedTonometer);
            }
            // Recorded so that the next selection change disconnects this item.
            _previouslySelectedTonometer = SelectedTonometer;
        }

    }
}
