/*
 * Runs one tonometer session on a background task. Execute reads device info, sets the clock and
 * logs in to the cloud backend. It then applies hide and rental settings, reads measurements and
 * posts or loads them, and fetches update info. For USB connections only, it then keeps polling
 * for new readings. Outcomes reach the UI by setting StateMachine.State, not by return values.
 * Start and UpdateFirmware first cancel the previous routine through the shared
 * CancellationTokenSource and wait for it to end, and StopExecuting cancels, waits, then
 * deactivates the device on a further task.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Jalmebex.Connections;
using Jalmebex.Domain;
using Jalmebex.EXPORT;
using Jalmebex.Extensions;
using Jalmebex.Tonometer;
using Jalmebex.ViewModels;
using Jalmebex.Views;
using System.IO.Ports;
using Jalmebex.CsvOutput;
using System.Windows;

namespace Jalmebex.AppLogic
{
    public class ApplicationLogic
    {
        /// <summary>
        /// With a value of 1, a first empty read on models other than TA031 and TA023 resets the
        /// device and ends the run once; the next empty read goes on, because _retries then equals
        /// the limit.
        /// </summary>
        private const int MAX_LOADING_MEASUREMENTS_RETRIES = 1;
        public StateMachine StateMachine { get; private set; }

        /// <summary>
        /// Kept across runs and set back to 0 once a read gets past the retry check in Execute.
        /// </summary>
        private int _retries;
        /// <summary>
        /// Counts consecutive polls with no new readings; cleared on any new reading and before
        /// polling starts.
        /// </summary>
        private int _pollingCancellationCounter;
        /// <summary>
        /// Shared by the running routine, which checks it while polling, and by StopExecuting,
        /// Start and CancelRoutineAndWait, which cancel it.
        /// </summary>
        private CancellationTokenSource _deactivationEvent;
        private Task _mainRoutine;

        private CloudConnector _cloudConnector = new CloudConnector();

        public event EventHandler<EventArgs> RequestDeactivation;

        /// <summary>
        /// Windows wininet call; IsInternetConnected returns only its boolean result and ignores
        /// the flags written to Desc.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        public static bool IsInternetConnected
        {
            get
            {
                int Desc;
                return InternetGetConnectedState(out Desc, 0);
            }
        }

        public ApplicationLogic(StateMachine stateMachine)
        {
            StateMachine = stateMachine;
        }

        public void Start(TonometerController controller, ConnectionType connectionType)
        {
            // Blocks until any earlier routine has returned, so the new run does not overlap it on
            // the same StateMachine.
            CancelRoutineAndWait();
            // A fresh source for every run, because a cancelled CancellationTokenSource cannot be
            // reset. It is made before the task, so a stop right after Start cancels this run.
            _deactivationEvent = new CancellationTokenSource();
            // Built with new Task and started afterwards, so _mainRoutine already refers to this
            // task before its body can run.
            _mainRoutine = new Task(() =>
            {
                var tonometer = new TonometerDevice(controller);
                // Set inside the task, so ActivatedTonometer changes only once the run begins;
                // StopExecuting, LoginToBackend and PostMeasurements read it from here.
                StateMachine.ActivatedTonometer = tonometer;

                Execute(tonometer, connectionType);
            });
            _mainRoutine.Start();
        }

        private void CancelRoutineAndWait()
        {
            // In this file the token is read only in the polling loop, so a routine busy in an
            // earlier step returns when that step ends. If the routine threw, Wait rethrows it
            // inside an AggregateException.
            if (_mainRoutine != null && !_mainRoutine.IsCompleted)
            {
                if (_deactivationEvent != null && !_deactivationEvent.IsCancellationRequested)
                {
                    _deactivationEvent.Cancel();
                }
                _mainRoutine.Wait();
            }
        }

        public void StopExecuting()
        {
            // Update firmware
            if (StateMachine.State == State.SendingFirmwareUpdate)
            {
                // While firmware is being sent, a stop only moves the state on and returns; the
                // firmware task is neither cancelled nor waited for.
                StateMachine.State = State.RunningFirmwareUpdate;
                StateMachine.Progress = 0;
                return;
            }

            if (_cloudConnector != null)
            {
                if (StateMachine.Backend.apiUrl != null)
                {
                    // Reports the device as disconnected only when a backend URL was obtained; the
                    // returned task is not waited on, so the stop goes on at once.
                    _cloudConnector.DeviceConnectedAsync(StateMachine.ActivatedTonometer.Description.Serial, false).GetAwaiter();
                }
            }
            // Cancelling before waiting lets the polling loop return within about 50 ms, so the
            // following wait does not block for a full poll.
            if (_deactivationEvent != null)
            {
                if (!_deactivationEvent.IsCancellationRequested)
                {
                    _deactivationEvent.Cancel();
                }
            }
            CancelRoutineAndWait();
            Logger.Info("Tonometer device disconnected");
            // Deactivation runs only after the routine has ended. The state stays as it is during
            // pairing, unpairing, connecting or a BLE error dialog, and otherwise becomes
            // DeviceDisconnected.
            Task.Run(() =>
            {
                StateMachine.ActivatedTonometer.Deactivate();
                if (StateMachine.State != State.BleDeviceIsBeingUnpaired
                    && StateMachine.State != State.TonometerUnpaired
                    && State.BleDeviceIsBeingConnected != StateMachine.State
                    && State.BleErrorDialog != StateMachine.State)
                {
                    StateMachine.State = State.DeviceDisconnected;
                }
            });
        }

        /// <summary>
        /// One poll about every 5 seconds: 100 sleeps of 50 ms, with cancellation checked before
        /// each. Any new reading resets the empty-poll counter. The polls run in a loop, which
        /// ends only by returning on cancellation or deactivation.
        /// </summary>
        private void PollNewMeasurements(TonometerDevice tonometer)
        {
            while (true)
            {
                var error = tonometer.ReadMeasurements();
                if (error == TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION) return;
                if (error == TonometerError.TONOMETER_NO_NEW_MEASUREMENTS) _pollingCancellationCounter++;
                else
                {
                    _pollingCancellationCounter = 0;
                
                    if (!Properties.jalmeBexLink.Default.LocalMode)
                    {
                        // New readings are added to the protocol buffer and posted with notClear
                        // true, so the device keeps them in memory.
                        _cloudConnector.FillMeasurementsToProtoBuffer(tonometer.Description.UnPostedMeasurements, tonometer.Description.Model);
                        PostMeasurements(true);
                    }
                    else
                    {
                        StateMachine.State = State.MeasurementsLoaded;
                    }
                }
                // After 60 empty polls in a row (about 5 minutes at 5 s each) the event fires, and
                // it fires again on every further empty poll, because the counter is not cleared
                // here.
                if (_pollingCancellationCounter >= 60)
                {
                    RequestDeactivation?.Invoke(this, new EventArgs());
                }
            
                for (var i = 0; i < 100; i++)
                {
                    if (_deactivationEvent.IsCancellationRequested)
                    {
                        return;
                    }
                    Thread.Sleep(50);
                }
            }
        }

        /*
            * true: successfully logged in
            * false: user has no ownership privilages
            */
        public bool LoginToBackend(String serial)
        {
            // The login runs in local mode too, only without the CheckingRegistration state;
            // .Result blocks the routine until it completes.
            if (!Properties.jalmeBexLink.Default.LocalMode)
            {
                StateMachine.State = State.CheckingRegistration;
            }

            Logger.Info("Getting cloud backend information for current device", EventId.Service);
            var result = _cloudConnector.LoginAsync(serial, 3).Result;

            // Stored even when the login fails; StopExecuting later checks its apiUrl.
            StateMachine.Backend = result;

            // A non-null loginUrl counts as success, after which the connect notice is sent and
            // awaited.
            if (result.loginUrl != null)
            {
                _cloudConnector.DeviceConnectedAsync(StateMachine.ActivatedTonometer.Description.Serial, true).Wait();
                Logger.Info("POST SUCCESS");
                return true;
            }
            else if (Properties.jalmeBexLink.Default.LocalMode)
            {
                // ignore
                return false;
            }

            // A timeout with no internet connection gives NoConnection, a timeout while connected
            // gives AuthenticationFailed, and any other failing status gives DeviceNotFound.
            if (_cloudConnector.LastStatusCode == HttpStatusCode.RequestTimeout && !IsInternetConnected)
            {
                StateMachine.State = State.NoConnection;
                return false;
            }
            else if (_cloudConnector.LastStatusCode == HttpStatusCode.RequestTimeout)
            {
                StateMachine.State = State.AuthenticationFailed;
                return false;
            }
            else
            {
                StateMachine.State = State.DeviceNotFound;
                return false;
            }
        }

        public bool PostMeasurements(bool notClear = false)
        {
            TonometerDescription des = StateMachine.ActivatedTonometer.Description;
            // Returns false without touching the state when there is no description.
            if (des == null)
            {
                return false;
            }

            StateMachine.State = State.PostingMeasurements;
            Logger.Info("Trying to post measurements", EventId.Service);
            // The loop runs at most twice. The first post is made with tryLogin 1; if it gives
            // NotFound, tryLogin is 0, so the second pass logs in again and posts again, then
            // tryLogin -1 ends it.
            int tryLogin = 1;
            do
            {
                if (!IsInternetConnected)
                {
                    StateMachine.State = State.NoConnection;
                    return false;
                }
                if (tryLogin == 0)
                {
                    LoginToBackend(StateMachine.ActivatedTonometer.Description.Serial);
                }
                _cloudConnector.PostMeasurementsAsync().Wait();
                tryLogin--;
            } while (tryLogin >= 0 && _cloudConnector.LastStatusCode == HttpStatusCode.NotFound);


            // Order matters: NotFound wins first, then an empty unposted list gives DeviceEmpty
            // even if the server answered Created.
            if (_cloudConnector.LastStatusCode == HttpStatusCode.NotFound)
            {
                StateMachine.State = State.DeviceNotFound;
                return false;
            }
            else if (des.UnPostedMeasurements.Count == 0)
            {
                StateMachine.State = State.DeviceEmpty;
                return false;
            }
            else if (_cloudConnector.LastStatusCode == HttpStatusCode.Created)
            {
                // After a Created response the device memory is cleared, except on TA031 and
                // JalmebexPro or when notClear is set.
                if (StateMachine.ActivatedTonometer.Description.Model != DeviceType.TA031 &&
                    StateMachine.ActivatedTonometer.Description.Model != DeviceType.JalmebexPro &&
                    !notClear)
                {
                    StateMachine.ActivatedTonometer.ClearMeasurements(false);
                }
                // JalmebexHome, or TA023 with notClear false, gets
                // DeviceMeasurementsHaveSuccessfullyBeenTransmitted. For example, a TA023 post
                // from the polling loop has notClear true, so it gets
                // TransferredMeasurementsSuccessfully.
                StateMachine.State = des.Model == DeviceType.JalmebexHome || (des.Model == DeviceType.TA023 && !notClear)
                    ? State.DeviceMeasurementsHaveSuccessfullyBeenTransmitted
                    : State.TransferredMeasurementsSuccessfully;
                Logger.Info("Posting measurements successful");
                des.MeasurementsPosted();
                return true;
            }
            else
            {
                StateMachine.State = State.PostingFailed;
                Logger.Info("HTTP Response: " + _cloudConnector.LastStatusCode.ToString());
                return false;
            }
        }

        // Update firmware
        public void UpdateFirmware(TonometerController tonometer, String file)
        {
            CancelRoutineAndWait();
            _mainRoutine = new Task(() =>
            {
                // The token source for this run is created inside the task rather than before it.
                _deactivationEvent = new CancellationTokenSource();
                var firmware = File.ReadAllText(file).I32HexToBin();
                StateMachine.State = State.SendingFirmwareUpdate;
                StateMachine.Progress = 0;
                // The progress handler is attached only for the duration of the upload and
                // detached afterwards, whatever the response.
                tonometer.CommandProgressChanged += UpdateFirmwareProgressChanged;
                var response = tonometer.UpdateDeviceSoftware(firmware);
                tonometer.CommandProgressChanged -= UpdateFirmwareProgressChanged;

                // On success progress becomes 100 and the device is reset; a failed response
                // leaves the state as it is here.
                if (response.Success)
                {
                    StateMachine.Progress = 100;
                    tonometer.ResetDevice();
                }
            });
            _mainRoutine.Start();
        }

        private void UpdateFirmwareProgressChanged(object sender, CommandProgressEventArgs e)
        {
            // Progress arrives as a fraction and is truncated to a percentage: 0.426 gives 42, and
            // 0.999 gives 99.
            StateMachine.Progress = (int) (e.Progress*100);
        }

        private void Execute(TonometerDevice tonometer, ConnectionType connectionType)
        {
            Logger.Info("Execute");
            var error = tonometer.UpdateDeviceInfo();
            // Missing serial, software or model ends the run with its own state, and deactivation
            // ends it silently; other results go on.
            switch (error)
            {
                case TonometerError.TONOMETER_SERIAL_IS_NULL:
                    StateMachine.State = State.ContactService;
                    return;
                case TonometerError.TONOMETER_SOFTWARE_IS_NULL:
                    StateMachine.State = State.DeviceDescriptionIsIncomplete;
                    return;
                case TonometerError.TONOMETER_MODEL_IS_NULL:
                    StateMachine.State = State.DeviceNotSupported;
                    return;
                case TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION:
                    return;
            }
            StateMachine.State = State.ReadingMeasurements;
            error = tonometer.UpdateTime();
            if (error == TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION) return;
            var isLoggedIn = false;
            // The login result gates cloud settings, posting and the update check below.
            isLoggedIn = LoginToBackend(tonometer.Description.Serial);

            // Read Hide/RentalMode from cloud or device
            if (tonometer.Description.Model == DeviceType.TA023 || tonometer.Description.Model == DeviceType.JalmebexHome)
            {
                Settings settings = null;
                if (isLoggedIn == true)
                {
                    settings = _cloudConnector.GetDeviceSettings();
                }
                
                // No patientInfo turns hide mode off. No active home-use period, or rentalMode
                // false, turns rental mode off with a default DateTime end.
                if (settings != null)
                {
                    
                    // Check Hide Status
                    if (settings.payload.patientInfo != null)
                    {
                        // Hide status has been set in cloud
                        tonometer.SetHideMode(settings.payload.patientInfo.hideMeasurements);
                    }
                    else
                    {
                        // Device has been shown the first time
                        tonometer.SetHideMode(false);
                    }

                    // Check Rental Status
                    if (settings.payload.activeHomeUsePeriod != null)
                    {
                        // Rental period is set and running
                        if (settings.payload.activeHomeUsePeriod.rentalMode == true)
                        {
                            tonometer.SetRentalMode(true, settings.payload.activeHomeUsePeriod.endTime);
                        }
                        else // Rentalmode is false
                        {
                            tonometer.SetRentalMode(false, new DateTime());
                        }
                    }
                    else // Value is null
                    {
                        tonometer.SetRentalMode(false, new DateTime());
                    }
                }
                else // Get from the device
                {
                    tonometer.ReadHideMode();
                    tonometer.ReadRentalMode();
                }

                // Applies the resulting hide status to the stored measurements in the description.
                if (tonometer.Description.HideStatus == true)
                {
                    tonometer.Description.HideMeasurements();
                }
                else
                {
                    tonometer.Description.ShowMeasurements();
                }
            }

            error = tonometer.ReadMeasurements();

            if (error == TonometerError.TONOMETER_DEACTIVATED_DURING_OPERATION) return;
            if (error == TonometerError.TONOMETER_NO_NEW_MEASUREMENTS && tonometer.Description.Model != DeviceType.TA031
                && tonometer.Description.Model != DeviceType.TA023 && _retries < MAX_LOADING_MEASUREMENTS_RETRIES)
            {
                _retries++;
                tonometer.Reset();
                return;
            }
            _retries = 0;

            // The buffer is created in both modes but filled only in cloud mode.
            _cloudConnector.CreateProtoBuffer(tonometer.Description.Serial, tonometer.Description.Model,
                tonometer.Description.Software, tonometer.Description.LastDeviceTime);
            if (!Properties.jalmeBexLink.Default.LocalMode)
            {
                var measurements = tonometer.Description.UnPostedMeasurements;
                _cloudConnector.FillMeasurementsToProtoBuffer(measurements, tonometer.Description.Model);
                // When not logged in, the state set by LoginToBackend is kept.
                if (isLoggedIn)
                {
                    if (measurements.Count > 0)
                    {
                        PostMeasurements();
                    }
                    else
                    {
                        StateMachine.State = State.DeviceEmpty;
                    }
                }
            }
            else
            {
                // Local mode counts all measurements rather than only unposted ones.
                StateMachine.State = tonometer.Description.AllMeasurements.Count > 0
                    ? State.MeasurementsLoaded
                    : State.DeviceEmpty;
            }

            // Update firmware
            if (isLoggedIn && StateMachine.Backend.registered)
            {
                // Get Updates from Cloud
                Updates updates = _cloudConnector.GetUpdatesAsync(tonometer.Description.Serial, tonometer.Description.Software, tonometer.Description.Model).Result;

                // SwUpdates persists across runs. The client entry and this model's entry are
                // overwritten, while entries for other models keep their earlier values.
                if (StateMachine.SwUpdates == null)
                {
                    StateMachine.SwUpdates = new SwUpdates();
                }
                StateMachine.SwUpdates.ClientUpdate = updates.clientSoftwareUpdate;
                switch (tonometer.Description.Model)
                {
                    case DeviceType.JalmebexHome:
                        StateMachine.SwUpdates.JalmebexHomeUpdate = updates.deviceFirmwareUpdate;
                        break;
                    case DeviceType.JalmebexPro:
                        StateMachine.SwUpdates.JalmebexProUpdate = updates.deviceFirmwareUpdate;
                        break;
                    case DeviceType.TA031:
                        StateMachine.SwUpdates.JalmebexIC200Update = updates.deviceFirmwareUpdate;
                        break;
                    case DeviceType.TA023:
                        StateMachine.SwUpdates.JalmebexHome2Update = updates.deviceFirmwareUpdate;
                        break;
                    default:
                        break;
                }

                if (StateMachine.SwUpdates != null)
                {
                    // Resetting to null when all five entries are empty means null stands for no
                    // known update.
                    if (StateMachine.SwUpdates.ClientUpdate == null &&
                        StateMachine.SwUpdates.JalmebexHomeUpdate == null &&
                        StateMachine.SwUpdates.JalmebexProUpdate == null &&
                        StateMachine.SwUpdates.JalmebexIC200Update == null &&
                        StateMachine.SwUpdates.JalmebexHome2Update == null)
                    {
                        StateMachine.SwUpdates = null;
                    }
                }
            }
            
            // Check if rentalperiod expired
            if (tonometer.Description.RentalStatus.Mode == true)
            {
                // True when the rental end lies before now; the flag is updated only while rental
                // mode is on and otherwise keeps its earlier value.
                StateMachine.RentalPeriodExpired = DateTime.Compare(tonometer.Description.RentalStatus.End, DateTime.Now) < 0;
            }

            // Only USB sessions go on to polling, which keeps the routine running until it is
            // cancelled or the device is deactivated.
            if (connectionType != ConnectionType.USB) return;
            _pollingCancellationCounter = 0;
            PollNewMeasurements(tonometer);
        }
    }
}
