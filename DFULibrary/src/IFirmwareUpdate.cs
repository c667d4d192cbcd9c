namespace DFULibrary
{
    /// <summary>
    /// The calls an application makes on the updater: the file check, the device waiter, the
    /// update itself, their states and hooks, and shutdown.
    /// </summary>
    public interface IFirmwareUpdate
    {
        void AddDisconnectedHook(DisconnectedEventHandler deh);
        void AddTimeoutHook(TimeoutEventHandler teh);
        void Dispose();
        bool IsReadyToClose();
        void AbortAllThreads();
        FileState GetFileState();
        DevState GetDevState();
        UpdateState GetUpdateState();
        int GetProgress();
        string GetLastErrorReason();
        string GetFileVersion();
        string GetDeviceVersion();
        void StartFileCheck();
        void SendTerminateSignalToDeviceExistenceChecker();
        void StartRightDeviceWaiter();
        void SendTerminateSignalToRightDeviceWaiter();
        void StartFirmwareUpdater();
    }
}
