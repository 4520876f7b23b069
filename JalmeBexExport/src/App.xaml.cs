using Jalmebex.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Jalmebex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Unique names provided for inter-process comm to limit this app to one instance
        const string UniqueEventName = "JalmebexExportInstanceEvent";  
        public static string UniqueMutexName = "JalmebexExportInstance";
        private EventWaitHandle eventWaitHandle; 
        private Mutex mutex;
        private bool isOwned;
        public List<string> supportedUICultures;

        protected override void OnStartup(StartupEventArgs e)
        {
            // AutoReset means each Set from a second copy wakes the listener below exactly once.
            eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, UniqueEventName);

            // If another copy holds the mutex, this waits up to one second for it to be released;
            // if it still isn't released, this copy only signals the event.
            if (Mutex.TryOpenExisting(UniqueMutexName, out mutex))
            {
                // mutex exists so we haven't been the 1st instance, wait briefly for it
                isOwned = mutex.WaitOne(1000);
            }
            else
            {
                // isOwned comes back false if another process created the mutex after the check
                // above, so both paths agree on who owns it.
                mutex = new Mutex(true, UniqueMutexName, out isOwned);
            }

            GC.KeepAlive(mutex);

            if (isOwned)
            {
                if (!Logger.Exists())
                {
                    MessageBox.Show("FATAL ERROR: Event Log source was not created. " 
                        + jalmeBexLink.Default.Application 
                        + " cannot be started.\n\n Try running "
                        + jalmeBexLink.Default.Application + " installer again."           
                        , jalmeBexLink.Default.Application, MessageBoxButton.OK, MessageBoxImage.Error);
                    StartupUri = null;
                    this.Shutdown();
                    return;
                }

                Logger.Info("----------------------");
                Logger.Info("jalmeBex Export starting..");

                // use the exe folder as working folder
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                // Get the exe dir
                DirectoryInfo baseDirInfo = new DirectoryInfo(Directory.GetCurrentDirectory());

                // Get the directories in the exe dir
                DirectoryInfo[] locDirs = baseDirInfo.GetDirectories("*.*");

                // en-US is always offered, even if it has no folder of its own.
                supportedUICultures = new List<string>() { "en-US" };

                // Get all the supported Cultures
                CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

                // List all supported Cultures
                List<string> ValidCultures = new List<string>();
                foreach (CultureInfo culture in cultures)
                {
                    ValidCultures.Add(culture.Name);
                }

                // Check to see if the directory is a locatization directory and if so add it to the supported localizations
                foreach (DirectoryInfo dir in locDirs)
                {
                    // A subfolder counts as a translation only if its name has a hyphen and is a
                    // known culture name, such as "de-DE"; "de" or duplicate names are skipped.
                    if (dir.Name.Contains("-") && !supportedUICultures.Contains(dir.Name) && ValidCultures.Contains(dir.Name))
                    {
                        supportedUICultures.Add(dir.Name);
                    }
                }

                try
                {
                    Logger.Info("Initializing application");

                    CultureInfo culture = CultureInfo.CurrentCulture;
                    CultureInfo uiCulture = supportedUICultures.Contains(CultureInfo.CurrentUICulture.Name) ? CultureInfo.CurrentUICulture : new CultureInfo("en-US");
                    // Formatting follows the chosen interface language instead of the system's
                    // regional settings.
                    culture = uiCulture;

                    // if culture for this instance is defined in user settings use it, otherwise fallback to system UI culture
                    if (supportedUICultures.Contains(jalmeBexLink.Default.Culture))
                    {
                        uiCulture = new CultureInfo(jalmeBexLink.Default.Culture.Trim());
                        culture = uiCulture;
                    }

                    Thread.CurrentThread.Name = "GUI_Thread";
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = uiCulture;

                    Logger.Info("Current Culture", Encoding.UTF8.GetBytes(culture.DisplayName));
                    Logger.Info("Current UICulture", Encoding.UTF8.GetBytes(uiCulture.DisplayName));

                    base.OnStartup(e);
                    Logger.Info("Application initialized");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Unhandled application exception occured ({ex.Message}) {{{ex.StackTrace}}}");
                    HandleUnexpectedError("Unhandled application exception occured", ex);
                }

                // List for notification from other instances
                new Thread(() =>
                {
                    // A background thread, so it never keeps the process alive after the window
                    // closes.
                    while (eventWaitHandle.WaitOne())
                    {
                        // The window may only be touched on the UI thread, so the call is queued
                        // to its dispatcher.
                        Current.Dispatcher.BeginInvoke(
                            (Action)(() =>
                            {
                                ((MainWindow)Current.MainWindow).BringToForeground();
                            }));
                    }
                })
                { IsBackground = true }.Start();
            }
            else
            {
                // Notify other instance so it could bring itself to foreground.
                eventWaitHandle.Set();
                // End this copy before WPF opens its StartupUri window.
                StartupUri = null;
                Shutdown();
            }
        }

        void HandleUnexpectedError(string logmsg, Exception ex)
        {
            
            MessageBox.Show("ERROR", "jalmeBex EXPORT", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Logger.Info("Exiting application");
            // Released by the copy that owns it, so a copy waiting for it does not find it abandoned.
            if (isOwned)
                mutex.ReleaseMutex();
            base.OnExit(e);
            Logger.Info($"Application exited: status {e.ApplicationExitCode}");
        }
    }
}
