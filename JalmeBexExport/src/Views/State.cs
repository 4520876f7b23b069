namespace Jalmebex.Views
{
    /// <summary>
    /// What the program is doing or has just done, as the views show it.
    /// </summary>
    public enum State
    {
        ConnectDevice,
        DeviceDisconnected,
        CheckingRegistration,
        AuthenticationFailed,
        NoConnection,
        DeviceNotFound,
        ContactService,
        DeviceDescriptionIsIncomplete,
        DeviceNotSupported,
        ReadingMeasurements,
        MeasurementsLoaded,
        DeviceEmpty,
        PostingMeasurements,
        PostingFailed,
        TransferredMeasurementsSuccessfully,
        DeviceMeasurementsHaveSuccessfullyBeenTransmitted,
        ClearingMeasurements,
        MeasurementsCleared,
        MeasurementsSavedToLocal,
        MeasurementsSavedToLocalNotCleared,
        SendingFirmwareUpdate,
        RunningFirmwareUpdate,
        BleDeviceIsBeingConnected,
        BleDeviceIsBeingUnpaired,
        BleErrorDialog,
        TonometerUnpaired,
        Viewing,
        Downloading,
        Downloaded
    }

    /// <summary>
    /// Steps of the BLE PIN dialog; it opens waiting for the PIN.
    /// </summary>
    public enum PairingDialogState
    {
        WAITING_PIN,
        WAITING_RESULT,
        RESULT_DONE,
        RESULT_ERROR,
        RESULT_CRITICAL
    }
}
