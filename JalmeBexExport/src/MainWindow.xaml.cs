/*
 * Main window code-behind. It builds the language list, applies the saved start-minimized, tray
 * and run-at-startup settings, and turns tonometer status changes from the manager view into
 * starts and stops of the shared ApplicationLogic and into state-machine states. It also exports
 * the active tonometer's measurements to CSV, clears them from the device after confirmation, and
 * handles the tray icon, window scaling and the About dialog. ApplicationLogic.StateMachine is the
 * state shared by the window, its handlers, background tasks and the About dialog. Choosing
 * another language after the first selection closes this window and builds a new MainWindow under
 * the new culture.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

using System.Windows.Input;
using System.Collections.Generic;
using Jalmebex.Properties;
using Microsoft.Win32;
using Jalmebex.Connections;
using Jalmebex;

using Jalmebex.Extensions;
using Jalmebex.CsvOutput;

using Jalmebex.ViewModels;
using Jalmebex.Domain;
using Jalmebex.Views.Converters;

using System.Collections.ObjectModel;
using Jalmebex.Views;
using Jalmebex.AppLogic;
using Jalmebex.Tonometer;


namespace Jalmebex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Background task that shows the rental-expired message box. Null means no box has been
        /// started since the last disconnect: it blocks a second box and tells the disconnect path
        /// whether a box must be closed.
        /// </summary>
        private Task rentalExpiredMessageTask = null;

        /// <summary>
        /// Windows message that is posted to the rental-expired box so it can be closed from
        /// outside the thread that shows it.
        /// </summary>
        private const UInt32 WM_CLOSE = 0x0010;
        /// <summary>
        /// FindWindow with a zero class pointer matches on window caption only; it is used to
        /// locate the message box by its localized caption.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        /// <summary>
        /// PostMessage queues the message and returns without waiting for the message box's thread
        /// to handle it.
        /// </summary>
        [DllImport("user32.Dll")]

        private static extern int PostMessage(IntPtr hWnd, UInt32 msg, int wParam, int lParam);
        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        public void OnNotifyPropertyChanged([CallerMemberName] String memberName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(memberName));
        }
        /// <summary>
        /// Same event as OnNotifyPropertyChanged, but the name is passed explicitly rather than
        /// taken from the caller.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Invoke the PropertyChanged event 
        private void SetValue<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
        {
            // When the stored value is null the check fails, so assignment and notification always
            // happen, even if the new value is also null.
            if (property != null && property.Equals(value))
                return;

            property = value;

            OnNotifyPropertyChanged(propertyName);
        }
        /// <summary>
        /// Key is a culture name (compared with "en-US" and passed to CultureInfo); Value is the
        /// localized display name shown in the language combobox.
        /// </summary>
        private KeyValuePair<string, string> _selectedKeyVal;
        /// <summary>
        /// Counts every set, including those that change nothing. The first set only records the
        /// culture in the settings; only later sets rebuild the window.
        /// </summary>
        private uint selectedKeyValSetCount = 0;
        public KeyValuePair<string, string> SelectedKeyVal
        {
            get
            {
                return this._selectedKeyVal;
            }
            set
            {
                selectedKeyValSetCount++;
                // Keys alone are compared, so choosing the language that is already selected does
                // nothing except raise the counter.
                if (this._selectedKeyVal.Key == value.Key)
                    return;
                this._selectedKeyVal = value;

                // en-US is saved as an empty culture string; any other choice is saved by its
                // culture name.
                if (this._selectedKeyVal.Key == "en-US")
                {
                    global::Jalmebex.Properties.jalmeBexLink.Default.Culture = "";
                }
                else
                {
                    global::Jalmebex.Properties.jalmeBexLink.Default.Culture = this._selectedKeyVal.Key;
                }

                if (selectedKeyValSetCount>1)
                {
                    try
                    {
                        // Both cultures are switched on the UI thread so that the window built
                        // below looks up its resources in the chosen language.
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(this._selectedKeyVal.Key);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(this._selectedKeyVal.Key);
                        // With OnExplicitShutdown, closing the current main window does not end
                        // the application. Close runs OnClosing, which saves the settings
                        // (including the culture just stored), disposes the tray icon and stops
                        // the application logic. The mode is reset to OnMainWindowClose once the
                        // new window is the main window.
                        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
                        (System.Windows.Application.Current.MainWindow as MainWindow).Close();
                        // The About dialog was built under the old culture, so it is closed
                        // together with the old window.
                        if (aboutDialog != null)
                        {
                            aboutDialog.Close();
                        }




                        // Removing the first merged dictionary and adding a new one from the same
                        // Source makes WPF load its contents again under the culture now in
                        // effect.
                        var dict = Application.Current.Resources.MergedDictionaries[0];
                        var source = dict.Source;
                        Application.Current.Resources.MergedDictionaries.Remove(dict);
                        var dict2 = new ResourceDictionary();
                        dict2.Source = source;
                        Application.Current.Resources.MergedDictionaries.Add(dict2);



                        // The new window runs this constructor again: a new ApplicationLogic, tray
                        // icon and language list. The constructor shows it unless the settings
                        // start it minimized.
                        Application.Current.MainWindow = new MainWindow();
                        Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private ObservableCollection<KeyValuePair<string, string>> _languageKeyValList;
        /// <summary>
        /// Set when the state machine moves to any state other than DeviceDisconnected. This ends
        /// the five-second wait in SetInitialStateAfterWhile early.
        /// </summary>
        private ManualResetEvent _stateChangeEvent;
        /// <summary>
        /// Kept so an open dialog is reused rather than duplicated, and so a language switch can
        /// close it.
        /// </summary>
        private About aboutDialog;

        public ObservableCollection<KeyValuePair<string, string>> LanguageKeyValList
        {
            get
            {
                return _languageKeyValList;
            }
            set
            {
                SetValue(ref _languageKeyValList, value);
            }
        }
        //We defined it to get the resource files
        private ResourceManager resourceManager;

        //main dynamically typed output writer
        private CollectionCsvWriter _csvWriter;
        /// <summary>
        /// Culture passed to every resourceManager.GetString call here. When it is null,
        /// ResourceManager uses the current UI culture.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        static public CultureInfo Culture { get; set; }


        // For update with actual changing language if we have a variant before BindingOperations and resources
        public int UiButtonFontSize
        {
            get { return _UiButtonFontSize; }
            // The setter writes to the console and notifies on every set, even when the value is
            // unchanged.
            set
            {
                _UiButtonFontSize = value;
                Console.WriteLine("_UiButtonFontSize = " + _UiButtonFontSize.ToString());
                OnNotifyPropertyChanged("UiButtonFontSize");
            }
        }
        public int UiFontSize
        {
            get { return _UiFontSize; }
            // Like UiButtonFontSize, it logs and notifies on every set, with no equality check.
            set
            {
                _UiFontSize = value;
                Console.WriteLine("_UiFontSize = " + _UiFontSize.ToString());
                OnNotifyPropertyChanged("UiFontSize");
            }
        }



        /// <summary>
        /// Define a tray icon in the taskbar notification area.
        /// </summary>
        public System.Windows.Forms.NotifyIcon tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Images/export_icon_48x48_01i_icon.ico")).Stream)
        };

        /// <summary>
        /// The state machine starts in ConnectDevice. This one instance is read and changed by the
        /// handlers below, their background tasks and the About dialog bindings.
        /// </summary>
        public Jalmebex.AppLogic.ApplicationLogic ApplicationLogic { get; internal set; } = new Jalmebex.AppLogic.ApplicationLogic(new StateMachine() { State = State.ConnectDevice });

        /// <summary>
        /// UI cultures for which the constructor lowers the button font from 10 to 8.
        /// </summary>
        List<string> LongLanguages = new System.Collections.Generic.List<string>{
            { "ru-RU"},
            { "ja-JP"},
            { "it-IT"},
            { "es-ES"}
        };

        /// <summary>
        /// Defaults that apply when the constructor leaves the sizes unchanged.
        /// </summary>
        private int _UiButtonFontSize = 10;
        private int _UiFontSize = 11;
        private object _stateLock = new object();

        public MainWindow()
        {
            // The UWP probe runs once per window, and its result is stored on the shared state
            // machine.
            ApplicationLogic.StateMachine.UwpSupported = IsUwpApiSupported();
            ApplicationLogic.RequestDeactivation += RequestDeactivationHandler;
            // Only the two names accepted by StartKickStarter launch anything, and nothing is
            // launched when a process with that name is already running.
            StartKickStarter("jalmeBex Export Background");
            InitializeComponent();
            // tonometerManagerView exists only after InitializeComponent, so the subscription has
            // to come after it.
            tonometerManagerView.PropertyChanged += OnTonometerManagerPropertyChanged;


            Logger.Info("Loading resources..");

            // Example: with UI culture ru-RU, UiButtonFontSize becomes 8 and button bindings are
            // notified.
            if (LongLanguages.Contains(Thread.CurrentThread.CurrentUICulture.Name))
            {
                UiButtonFontSize = 8;
            }

            if (Thread.CurrentThread.CurrentUICulture.Name == "ja-JP")
            {
                UiFontSize = 11;
            }
            // Localized strings in the App assembly: language names, dialog texts, button labels
            // and balloon tips.
            resourceManager = new ResourceManager("Jalmebex.Res.LocalizedResources", typeof(App).Assembly);
            Logger.Info("Resources loaded");


            // Combobox language selection binding 
            List<string> cultureNames = (new System.Collections.Generic.List<string>((
        ((App)(System.Windows.Application.Current)).supportedUICultures).OrderBy(
        (a) => { return a; })));
            // Culture names are sorted alphabetically. Each display name is looked up with the
            // hyphens removed, so "en-US" is looked up as "enUS".
            LanguageKeyValList = new ObservableCollection<KeyValuePair<string, string>>();

            foreach (string cultureName in cultureNames)
            {
                string languageName = resourceManager.GetString(cultureName.Replace("-", ""), Culture);
                KeyValuePair<string, string> keyVal = new KeyValuePair<string, string>(cultureName, languageName);
                LanguageKeyValList.Add(keyVal);
                // Only the pair whose key equals the current culture name is selected. This
                // initial set is the first one counted by SelectedKeyVal, so it saves the culture
                // but does not rebuild the window. If no pair matches, nothing is selected.
                if (cultureName == CultureInfo.CurrentCulture.Name)
                {
                    this.SelectedKeyVal = keyVal;
                }
            }


            //Initializing the tray at the beginning
            tray.Click += TrayIconClicked;
            // XAML bindings resolve against this window, so its language list, selected language
            // and font-size properties are what the view reads.
            DataContext = this;
            // Runs before the visibility check below: a start-minimized window keeps WindowState
            // Minimized and skips ShowWindow.
            LoadUserConfigurations();


            // When run-at-startup is off, all three Run value names under HKCU are removed.
            // DeleteValue with false does not throw for a name that is absent. If the key cannot
            // be opened, the failure occurs inside the try and is only logged.
            if(!jalmeBexLink.Default.RunAtStartup)
            {
                Logger.Info("RunAtStartup RegKey removed!");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    try
                    {
                        key.DeleteValue("JalmebexExport", false);
                        key.DeleteValue("Jalmebex EXPORT", false);
                        key.DeleteValue("jalmeBex EXPORT", false);
                    }
                    catch(Exception ex)
                    {
                        Logger.Info(ex.ToString());
                    }
                }
            }
            if (WindowState != WindowState.Minimized)
            {
                ShowWindow();
            }
        }

        private void ShowRentalExpiredMessage()
        {
            // Runs on a pool thread so the modal box does not block the UI thread.
            // MessageBoxManager relabels the OK button with the localized text while registered,
            // and DefaultDesktopOnly shows the box on the active desktop.
            rentalExpiredMessageTask = Task.Run(() =>
            {
                System.Windows.Forms.MessageBoxManager.OK = resourceManager.GetString("buttonOk", Culture);
                System.Windows.Forms.MessageBoxManager.Register();
                String message = resourceManager.GetString("RentalPeriodExpiredText1", Culture);

                // Example: with a clinic name set, the message is text 1, a blank line, text 2, a
                // space and the clinic name.
                if (!ApplicationLogic.StateMachine.Clinic.Equals(""))
                {
                    message = message + "\n\n" + resourceManager.GetString("RentalPeriodExpiredText2", Culture) + " " + ApplicationLogic.StateMachine.Clinic;
                }

                System.Windows.Forms.MessageBox.Show(message, resourceManager.GetString("RentalPeriodExpiredCaption", Culture), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                System.Windows.Forms.MessageBoxManager.Unregister();
            });

            
        }

        private void CloseRentalExpiredMessage()
        {
            // The caption is looked up with the same Culture used when the box was shown, so the
            // FindWindow search matches it. If no such window exists, nothing is posted.
            IntPtr windowPtr = FindWindowByCaption(IntPtr.Zero, resourceManager.GetString("RentalPeriodExpiredCaption", Culture));
            if (windowPtr != IntPtr.Zero)
            {
                PostMessage(windowPtr, WM_CLOSE, 0, 0);
            }
        }

        private void RequestDeactivationHandler(object sender, EventArgs e)
        {
            // A deactivation requested by the application logic is carried out by unselecting the
            // tonometer in the manager view.
            tonometerManagerView.UnselectTonometer();
        }

        /// <summary>
        /// When application is closed this will save user configurations
        /// </summary>
        private void SaveUserConfigurations()
        {
            // Called from OnClosing, so it also persists the culture stored by a language switch
            // just before the old window closes.
            jalmeBexLink.Default.Save();
        }

        /// <summary>
        /// Load last user configurations from properties
        /// </summary>
        private void LoadUserConfigurations()
        {
            // Start-minimized with tray mode hides the window and its taskbar button and leaves
            // only the tray icon. Without tray mode the window starts minimized on the taskbar.
            if (jalmeBexLink.Default.StartMinimized)
            {
                if (jalmeBexLink.Default.MinimizeToTray)
                {
                    tray.Visible = true;
                    ShowInTaskbar = false;
                    Visibility = Visibility.Hidden;
                }
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Any exception thrown while probing is logged and treated as unsupported.
        /// </summary>
        private bool IsUwpApiSupported()
        {
            try
            {
                var testUwpSupport = new TestUwpSupport(); // Crash-y but TestUwpSupport is fail safe.
                return (testUwpSupport.Supported);
            }
            catch (Exception e)
            {
                Logger.Info("UWP API Contract unavailable: " + e);
                return false;
            }
        }

        private void TrayIconClicked(object sender, EventArgs e)
        {
            ShowWindow();
        }

        /// <summary>
        /// Show main window and hide the tray icon.
        /// </summary>
        public void ShowWindow()
        {
            // Show is needed only when the window is hidden, as in a tray start.
            if (!IsVisible)
            {
                this.Show();
            }
            tray.Visible = false;
            ShowInTaskbar = true;
            // A minimized window is restored to Normal; a maximized one stays maximized.
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            Activate();
            // Turning Topmost on and then off raises the window above others without leaving it
            // always on top.
            Topmost = true;
            Topmost = false;
            this.Focus();
        }

        private void ExitApplication(object sender, RoutedEventArgs e)
        {
            Logger.Info("Exiting application..");

            Application.Current.Shutdown();
        }

        /// <summary>
        /// When user close the Main Window, the application shuts down.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Runs for every close, including the one made by a language switch. Settings are
            // saved before the tray icon is disposed and the application logic is stopped, and the
            // close is never cancelled here.
            Logger.Info("Main window closed, shutting down");
            Logger.Info("Saving user settings");
            SaveUserConfigurations();
            Logger.Info("Detaching Tonometer device");          
            Logger.Info("Disposing tray icon");
            tray.Dispose();

            ApplicationLogic.StopExecuting();

            base.OnClosing(e);
        }

        /// <summary>
        /// Static coerce callback required by the dependency property. It forwards to the instance
        /// method and returns values for any other object unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        /// <summary>
        /// Static change callback that forwards old and new values to the overridable instance
        /// hook.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0 and anything below 0.1 is raised to 0.1. For example, 0.05 gives 0.1 and
        /// 1.5 stays 1.5.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// Empty hook that derived windows can override to react to scale changes.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                SetValue(ScaleValueProperty, value);
            }
        }

        /// <summary>
        /// Default scale 1.0. Every set passes through the coerce callback before the change
        /// callback runs.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
                DependencyProperty.Register("ScaleValue",
                    typeof(double),
                    typeof(MainWindow),
                    new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        private void MainGrid_SizeChanged(object sender, EventArgs e)
        {
            CalculateScale();
        }

        private void CalculateScale()
        {
            // Scale is relative to a 640 by 360 layout and uses the smaller axis. Example: a 1280
            // by 540 window gives x 2.0 and y 1.5, so the scale is 1.5.
            double yScale = ActualHeight / 360f;
            double xScale = ActualWidth / 640f;
            double value = Math.Min(xScale, yScale);
            // The value is clamped here, and the dependency property coerces it again when it is
            // set.
            ScaleValue = (double)OnCoerceScaleValue(myMainWindow, value);
        }

        private void SaveLocalCopy(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("SaveLocalCopy");
            // A plain save: the measurements stay on the device.
            _SaveLocalCopy();
        }

        private void saveFileDialog_FileOk(object sender, CancelEventArgs e)
        {
            // Replaces the dialog's own overwrite prompt, which is turned off, with localized
            // Yes/No buttons and No as the default. Setting Cancel in FileOk keeps the save dialog
            // open so another name can be picked.
            if (File.Exists(((SaveFileDialog)sender).FileName))
            {
                System.Windows.Forms.MessageBoxManager.Yes = Extensions.Extensions.GetLocalizedString("buttonYes");
                System.Windows.Forms.MessageBoxManager.No = Extensions.Extensions.GetLocalizedString("buttonNo");
                System.Windows.Forms.MessageBoxManager.Register();
                System.Windows.Forms.DialogResult yesno = System.Windows.Forms.MessageBox.Show(Extensions.Extensions.GetLocalizedString("saveFileAlreadyExistText"), Extensions.Extensions.GetLocalizedString("saveFileAlreadyExistCaption"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2);
                System.Windows.Forms.MessageBoxManager.Unregister();

                if (yesno != System.Windows.Forms.DialogResult.Yes)
                {
                    e.Cancel = true;
                }
                else
                {
                    e.Cancel = false;
                }
            }
        }



        private void _SaveLocalCopy(bool clearFromDevice = false)
        {
            // A new writer is created for every export.
            _csvWriter = new CollectionCsvWriter();

            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "Comma-separated values (*.csv)|*.csv|"
                    + "All(*.*)|*",
                FileName = "jalmeBex IOP history.csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                OverwritePrompt = false
            };
            // Overwrite confirmation is handled by saveFileDialog_FileOk instead of the dialog's
            // built-in prompt.
            dialog.FileOk += saveFileDialog_FileOk;

            // When the activated tonometer has no description, the method returns before any
            // dialog is shown.
            var description = ApplicationLogic.StateMachine.ActivatedTonometer.Description;
            if (description == null)
            {
                return;
            }

            if (dialog.ShowDialog() == true)
            {
                var converter = new TonometerMeasurementToMeasurementMultiConverter();
                // The converter turns the raw measurements plus the device model into Measurement
                // items. The list is then reversed, so the file has the opposite order from the
                // converter output.
                var measurements = ((ObservableCollection<Measurement>)converter.Convert(
                    new object[] { description.AllMeasurements, description.Model },
                    null,
                    null,
                    CultureInfo.CurrentCulture)).ToList();
                measurements.Reverse();

                bool success = false;
                // The write runs on a pool thread, but Wait blocks the UI thread until it ends, so
                // success is read only after the file is written.
                Task.Run(() =>
                {
                    success = _csvWriter.WriteCollection(dialog.FileName, new List<ICsvConvertable>(measurements));
                }).Wait();

                if (success)
                {
                    // The first entry of AllMeasurements is recorded as the point up to which
                    // measurements are saved.
                    description.MeasurementsSavedUpTo(description.AllMeasurements.First());

                    // Only the clear-confirmation path passes true: the save is then followed by
                    // clearing the device and ends in MeasurementsSavedToLocal. A plain save ends
                    // in MeasurementsSavedToLocalNotCleared.
                    if (clearFromDevice)
                    {
                        // First: remove from display object
                        // Second: Command the device to discard it, which will cause the database all to be dropped
                        ClearMeasurementsFromActiveTonometer(State.MeasurementsSavedToLocal);
                    }
                    else
                    {
                        // Disable the clear button
                        ApplicationLogic.StateMachine.State = State.MeasurementsSavedToLocalNotCleared;
                    }
                }
            }
        }

        private void HandleTonometerDeactivation()
        {
            // The balloon is shown only when tray mode is on and the window is minimized, since
            // only then is the tray icon visible.
            if (jalmeBexLink.Default.MinimizeToTray && WindowState == WindowState.Minimized)
            {
                tray.ShowBalloonTip(5000, resourceManager.GetString("productName", Culture), resourceManager.GetString("balloonTip2", Culture), System.Windows.Forms.ToolTipIcon.Info);
            }
            
            // Stopping runs on a pool thread so the UI thread is not blocked. The timed state
            // reset starts right after, without waiting for the stop.
            Task.Run(() =>
            {
                ApplicationLogic.StopExecuting();
            });

            SetInitialStateAfterWhile();
        }

        private void HandleTonometerActivation(TonometerController tonometer)
        {
            // The window is brought forward before ApplicationLogic starts with the connected
            // controller and its connection type.
            ShowWindow();
            if (jalmeBexLink.Default.MinimizeToTray && WindowState == WindowState.Minimized)
            {
                tray.ShowBalloonTip(5000, resourceManager.GetString("productName", Culture), resourceManager.GetString("balloonTip3", Culture), System.Windows.Forms.ToolTipIcon.Info);
            }

            ApplicationLogic.Start(tonometer, tonometer.ConnectionType);
        }

        private void StateMachine_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This handler is subscribed only during the wait in SetInitialStateAfterWhile. A
            // change to DeviceDisconnected does not end that wait.
            if (e.PropertyName == "State" && ApplicationLogic.StateMachine.State != State.DeviceDisconnected)
            {
                _stateChangeEvent.Set();
            }
        }

        private void StateMachine_RentalPeriodExpiredChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "RentalPeriodExpired")
            {
                // Subscribed while a tonometer is connected. A box is shown only if none has been
                // started since the last disconnect, because the task field is cleared only on
                // disconnect.
                if (ApplicationLogic.StateMachine.RentalPeriodExpired && rentalExpiredMessageTask == null)
                {
                    ShowRentalExpiredMessage();
                }
            }
        }

        private void SetInitialStateAfterWhile()
        {
            // Waits up to five seconds for another state change. If one arrives, the current state
            // is left alone. On timeout, DeviceDisconnected or TonometerUnpaired is reset to
            // ConnectDevice. Example: after an unpair sets TonometerUnpaired and nothing else
            // happens for five seconds, the state becomes ConnectDevice.
            Task.Run(() =>
            {
                ApplicationLogic.StateMachine.PropertyChanged += StateMachine_PropertyChanged;
                // The task waits on this call's own event, which a later call cannot replace.
                var stateChangeEvent = _stateChangeEvent = new ManualResetEvent(false);
                Task waitingState = new Task(() => { stateChangeEvent.WaitOne(); });
                waitingState.Start();
                Task.WaitAny(Task.Delay(5000), waitingState);
                // The handler is removed before the outcome is checked, so later state changes no
                // longer set the event.
                ApplicationLogic.StateMachine.PropertyChanged -= StateMachine_PropertyChanged;
                if (waitingState.IsCompleted)
                {
                    return;
                }
                // On timeout the event is set so the waiting task can finish instead of blocking
                // its thread.
                stateChangeEvent.Set();
                if (ApplicationLogic.StateMachine.State == State.DeviceDisconnected ||
                    ApplicationLogic.StateMachine.State == State.TonometerUnpaired)
                {
                    ApplicationLogic.StateMachine.State = State.ConnectDevice;
                }
            });
        }

        private void CloudLoginHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the backend login address with the shell's default handler. A failure is
                // logged and not shown.
                Process.Start(ApplicationLogic.StateMachine.Backend.loginUrl);
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to open cloud login URI", ex, EventId.Application);
            }
            // Marks the routed event as handled so it does not bubble further.
            e.Handled = true;
        }

        public void CopySerialHandler(object sender, RoutedEventArgs e)
        {
            CopyInfo();
            e.Handled = true;
        }

        public void PostMeasurementsHandler(object sender, RoutedEventArgs e)
        {
            // Runs off the UI thread. Login uses the activated tonometer's serial, and
            // measurements are posted only if login succeeds.
            System.Threading.Tasks.Task.Run(() =>
            {
                if (ApplicationLogic.LoginToBackend(ApplicationLogic.StateMachine.ActivatedTonometer.Description.Serial))
                {
                    ApplicationLogic.PostMeasurements(false);
                }
            });
            e.Handled = true;
        }

        private void CopyInfo()
        {
            try
            {
                System.Windows.Clipboard.SetText(ApplicationLogic.StateMachine.ActivatedTonometer.Description.Serial);
                Logger.Info("Serial copied to clipboard", EventId.Application);
            }
            catch (Exception ex)
            {
                //Chances are that user was just selecting text from serial text field
                //so this isn't serious enough to show in UI
                Logger.Error("Unable to copy serial to clipboard", ex, EventId.Application);
            }
        }

        private void KeyPressed(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case System.Windows.Input.Key.F11:
                    // F11 toggles between Normal and Maximized. F1 is matched but does nothing.
                    WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                    break;

                case System.Windows.Input.Key.F1:
                    break;
            }
        }

        private void OpenLocalCopy(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog()
            {
                Filter = "Comma-separated values (*.csv)|*.csv|"
                    + "All(*.*)|*",
                FileName = "jalmeBex IOP history.csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            if (openFileDialog.ShowDialog() == true)
            {
                Logger.Info("Trying to open file (" + openFileDialog.FileName + ") with default program");
                // Opens the chosen file with the program associated with its type. Nothing is read
                // or parsed here.
                Process.Start(openFileDialog.FileName);
            }
        }

        private void ClearMeasurementsFromActiveTonometer(State state = State.MeasurementsCleared)
        {
            // Runs on a pool thread. The device is cleared only while the tonometer is active, but
            // the final state is set in either case: MeasurementsCleared by default, or
            // MeasurementsSavedToLocal after a save-then-clear.
            Task.Run(() =>
            {
                if (ApplicationLogic.StateMachine.ActivatedTonometer.IsActive)
                {
                    ApplicationLogic.StateMachine.State = State.ClearingMeasurements;
                    ApplicationLogic.StateMachine.ActivatedTonometer.ClearMeasurements(true);
                }
                Logger.Info("Measurements cleared from the device");
                ApplicationLogic.StateMachine.State = state;
            }); 
        }

        private void ClearMeasurements(object sender, RoutedEventArgs e)
        {
            Logger.Info("Clear button from UI");
            // An inactive tonometer's measurements are only hidden from view; the device is not
            // touched.
            if (!ApplicationLogic.StateMachine.ActivatedTonometer.IsActive)
            {
                ApplicationLogic.StateMachine.ActivatedTonometer.Description.HideMeasurements();
            }
            else if (ApplicationLogic.StateMachine.ActivatedTonometer.Description.HasRemovableMeasurements)
            {

                // In local mode, with unsaved measurements on one of these three models, the user
                // gets OK/Cancel. OK exports first and clears only if the export succeeds. Cancel
                // leaves everything as it was.
                if (global::Jalmebex.Properties.jalmeBexLink.Default.LocalMode && ApplicationLogic.StateMachine.ActivatedTonometer.Description.HasUnhandledMeasurements)
                {
                    if (ApplicationLogic.StateMachine.ActivatedTonometer.Description.Model == DeviceType.MODEL_TA01I
                      || ApplicationLogic.StateMachine.ActivatedTonometer.Description.Model == DeviceType.MODEL_TAO1I
                      || ApplicationLogic.StateMachine.ActivatedTonometer.Description.Model == DeviceType.MODEL_TAO1X)
                    {
                        System.Windows.Forms.MessageBoxManager.OK = resourceManager.GetString("buttonOk", Culture);
                        System.Windows.Forms.MessageBoxManager.Cancel = resourceManager.GetString("buttonCancel", Culture);
                        System.Windows.Forms.MessageBoxManager.Register();
                        System.Windows.Forms.DialogResult okCancel = System.Windows.Forms.MessageBox.Show(resourceManager.GetString("clearConfirmationText", Culture), resourceManager.GetString("buttonClear", Culture), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                        System.Windows.Forms.MessageBoxManager.Unregister();

                        if (okCancel == System.Windows.Forms.DialogResult.OK)
                        {
                            // If the save dialog is cancelled or the write fails, nothing is
                            // cleared.
                            _SaveLocalCopy(clearFromDevice: true);
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // All other removable cases use a Yes/No box with No as the default. When
                // measurements are still unhandled, the warning is prepended to the delete text,
                // separated by a blank line.
                System.Windows.Forms.MessageBoxManager.Yes = resourceManager.GetString("buttonYes", Culture);
                System.Windows.Forms.MessageBoxManager.No = resourceManager.GetString("buttonNo", Culture);
                System.Windows.Forms.MessageBoxManager.Register();
                System.Windows.Forms.DialogResult yesno = System.Windows.Forms.MessageBox.Show(
                    ApplicationLogic.StateMachine.ActivatedTonometer.Description.HasUnhandledMeasurements ?
                        resourceManager.GetString("confirmationLocalCopyNotSavedText", Culture) + "\n\n" + resourceManager.GetString("deleteConfirmationText", Culture) :
                        resourceManager.GetString("deleteConfirmationText", Culture),
                    resourceManager.GetString("deleteConfirmationCaption", Culture),
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Exclamation,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);
                System.Windows.Forms.MessageBoxManager.Unregister();
                if (yesno != System.Windows.Forms.DialogResult.Yes)
                {
                    Logger.Info("Measurements clearing canceled");
                    return;
                }

                ClearMeasurementsFromActiveTonometer();
            }
            else
            {
                // Measurements that cannot be removed from the device are only hidden.
                ApplicationLogic.StateMachine.ActivatedTonometer.Description.HideMeasurements();
            }
        }

        protected void MinimizeClick(object sender, RoutedEventArgs e)
        {
            // With tray mode on, this goes on to Window_StateChanged, which moves the window to
            // the tray.
            WindowState = WindowState.Minimized;
        }

        protected void MaximizeClick(object sender, RoutedEventArgs e)
        {
            // Any state other than Normal, including Minimized, goes to Normal.
            WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        protected void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void Window_StateChanged(object sender, EventArgs e)
        {
            switch (WindowState)
            {
                case WindowState.Minimized:
                    // The taskbar button is hidden and the tray icon shown, but the window is not
                    // set Hidden as it is in a minimized start. ShowWindow undoes both changes.
                    if (jalmeBexLink.Default.MinimizeToTray)
                    {

                        tray.Visible = true;
                        ShowInTaskbar = false;
                        tray.ShowBalloonTip(5000, resourceManager.GetString("productName", Culture), resourceManager.GetString("balloonTip1", Culture), System.Windows.Forms.ToolTipIcon.Info);
                    }

                    break;
                case WindowState.Normal:
                case WindowState.Maximized:
                    break;
            }
        }
        
        private void ShowAboutDialog(object sender, EventArgs e)
        {
            _ShowAboutDialog();
        }

        private void _ShowAboutDialog()
        {
            // An open dialog is reused. A new one is built only when none exists or the previous
            // one has been closed (unloaded).
            if (aboutDialog == null || aboutDialog.IsLoaded == false)
            {
                aboutDialog = new About(ApplicationLogic);

                // One-way bindings on paths from the shared state machine, so serial and firmware
                // follow whichever tonometer is activated.
                Binding serialBinding = new Binding("ActivatedTonometer.Description.Serial")
                {
                    Source = ApplicationLogic.StateMachine,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Mode = BindingMode.OneWay

                };
                Binding fwBinding = new Binding("ActivatedTonometer.Description.Software")
                {
                    Source = ApplicationLogic.StateMachine,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    Mode = BindingMode.OneWay
                };
                aboutDialog.DeviceSerial.SetBinding(TextBox.TextProperty, serialBinding);
                aboutDialog.DeviceFirmware.SetBinding(TextBox.TextProperty, fwBinding);

                // The adapter MAC binding is added only if the address is known when the dialog is
                // built.
                if (ApplicationLogic.StateMachine.BleMacAddress != null)
                {
                    Binding BleMacBinding = new Binding("BleMacAddress")
                    {
                        Source = ApplicationLogic.StateMachine,
                        Mode = BindingMode.OneWay
                    };
                    aboutDialog.BleAdapterMAC.SetBinding(TextBox.TextProperty, BleMacBinding);
                }
            }
            // Show runs for both new and reused dialogs; for a reused one it only refreshes size
            // and focus.
            aboutDialog.SizeToContent = SizeToContent.WidthAndHeight;
            aboutDialog.Focus();
            aboutDialog.Show();
        }

        private void ShowAvailableUpdates(object sender, EventArgs e)
        {
            // Logs the updates to the console, then opens the About dialog.
            Console.WriteLine("Updates available: \n" + ApplicationLogic.StateMachine.SwUpdates.ToString());
            _ShowAboutDialog();
        }

        private void RunAtStartUp_Checked(object sender, RoutedEventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // The executable path is quoted so that a path containing spaces is launched as
                // one command.
                key.SetValue("JalmebexExport", "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\"");
            }
        }

        private void RunAtStartUp_Unchecked(object sender, RoutedEventArgs e)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // Only the JalmebexExport value is removed here. The constructor also removes the
                // other two names when the setting is off.
                key.DeleteValue("JalmebexExport", false);
            }
        }

        private static void StartKickStarter(string starterName)
        {
            // Only the two listed names are accepted; any other name returns without doing
            // anything.
            string kickstarterName = (new[] { "jalmeBexKickStarter", "jalmeBex Export Background" }).Contains(starterName) ? starterName : "";
            if (kickstarterName == "")
            {
                return;
            }
            // The search is by process name, so a running process with this name, started from
            // anywhere, counts as present.
            Process[] kickStarterProcesses = Process.GetProcessesByName(kickstarterName);
            if (kickStarterProcesses.Length == 0)
            {
                Logger.Info("JalmebexKickStarter process not found --> Start it!");
                try
                {
                    Logger.Info("PATH: " + Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString());
                    // Started from this executable's directory by name. A failure to start is
                    // logged and not shown.
                    Process.Start(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\" + kickstarterName);
                }
                catch (Exception ex)
                {
                    Logger.Error("JalmebexKickStarter start failed: " + ex.ToString());
                }
            }
            else
            {
                Logger.Info("JalmebexKickStarter process found --> Do nothing! ");
            }
        }

        public void BringToForeground()
        {
            // Public entry point that shows and activates the window as ShowWindow does.
            ShowWindow();
        }

        private void UnpairDeviceHandler(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // The manager view reports the resulting UNPAIRING and UNPAIRED statuses through
            // OnTonometerManagerPropertyChanged.
            tonometerManagerView.UnpairSelectedTonometer();
        }

        /// <summary>
        /// Last status handled by OnTonometerManagerPropertyChanged, used to skip repeats and to
        /// choose the state after a disconnect. It starts at the enum's default value.
        /// </summary>
        private TonometerStatus _previousStatus;
        private void OnTonometerManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var tonometer = (sender as TonometerManagerView).SelectedTonometer;
            // The event fires for any property of the manager view, so nulls and notifications
            // with an unchanged status are ignored.
            if (tonometer == null || _previousStatus == tonometer.Status)
            {
                return;
            }
            switch (tonometer.Status)
            {
                case TonometerStatus.TONOMETER_CONNECTED:
                    HandleTonometerActivation(tonometer.Controller);
                    // Subscribed on each connect and removed on disconnect, so rental notices are
                    // handled only while a tonometer is connected.
                    ApplicationLogic.StateMachine.PropertyChanged += StateMachine_RentalPeriodExpiredChanged;
                    break;
                case TonometerStatus.TONOMETER_CONNECTING:
                    if (tonometer.ConnectionType == ConnectionType.BLE)
                    {
                        ApplicationLogic.StateMachine.State = State.BleDeviceIsBeingConnected;
                    }
                    break;
                case TonometerStatus.TONOMETER_DISCONNECTED:
                    // A drop from CONNECTED sets DeviceDisconnected, which
                    // SetInitialStateAfterWhile turns into ConnectDevice after five seconds unless
                    // another state arrives first. Coming from any status other than UNPAIRED or
                    // VOID, the state goes straight to ConnectDevice.
                    if (_previousStatus == TonometerStatus.TONOMETER_CONNECTED)
                    {
                        ApplicationLogic.StateMachine.State = State.DeviceDisconnected;
                    }
                    else if (_previousStatus != TonometerStatus.TONOMETER_UNPAIRED && _previousStatus != TonometerStatus.VOID)
                    {
                        ApplicationLogic.StateMachine.State = State.ConnectDevice;
                    }
                    HandleTonometerDeactivation();
                    ApplicationLogic.StateMachine.PropertyChanged -= StateMachine_RentalPeriodExpiredChanged;
                    // The field is cleared before the close is posted, so the next connection can
                    // show a new notice.
                    if (rentalExpiredMessageTask != null) 
                    {
                        rentalExpiredMessageTask = null;
                        CloseRentalExpiredMessage();
                    }
                    break;
                case TonometerStatus.TONOMETER_UNPAIRED:
                    ApplicationLogic.StateMachine.State = State.TonometerUnpaired;
                    // TonometerUnpaired is shown for up to five seconds and then replaced by
                    // ConnectDevice, unless another state arrives first.
                    SetInitialStateAfterWhile();
                    break;
                case TonometerStatus.TONOMETER_UNPAIRING:
                    ApplicationLogic.StateMachine.State = State.BleDeviceIsBeingUnpaired;
                    break;
                default:
                    break;
            }
            // Recorded for every status that gets this far, including ones the switch ignores.
            _previousStatus = tonometer.Status;
        }
    }
}
