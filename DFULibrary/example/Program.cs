using System;
using System.Linq;
using System.Threading;
using DFULibrary;

// Drives the DFU library the way the app's main window does: file check, device wait and
// version compare, then the update (or a version reset), and the same shutdown as TryClosing.
// Run it in the folder that holds the .tsp files. Flags: --overwrite, --reset-version.
internal static class Program
{
    private static int Main(string[] args)
    {
        bool overwrite = args.Contains("--overwrite");
        bool resetVersion = args.Contains("--reset-version");
        bool succeeded = false;
        FirmwareUpdate firmwareUpdate = new FirmwareUpdate();

        firmwareUpdate.StartFileCheck();
        Console.WriteLine("File: " + firmwareUpdate.GetFileState() + " " + firmwareUpdate.GetFileVersion() + " " + firmwareUpdate.GetLastErrorReason());

        firmwareUpdate.StartRightDeviceWaiter();
        DevState devState = WaitUntilSettled(firmwareUpdate, 15000);
        Console.WriteLine("Device version: " + firmwareUpdate.GetDeviceVersion());

        bool deviceOpened = devState >= DevState.FoundAndOpened;
        bool updateAllowed = devState == DevState.UpdateNeeded
            || (overwrite && (devState == DevState.AlreadyUpdatedBySameVersion || devState == DevState.UpdateNotNeeded));
        if (resetVersion && deviceOpened)
        {
            firmwareUpdate.ResetVer();
            Console.WriteLine("Device version reset.");
            succeeded = true;
        }
        else if (!resetVersion && updateAllowed)
        {
            firmwareUpdate.AddDisconnectedHook((sender, e) => Console.WriteLine("Hook: device disconnected."));
            firmwareUpdate.AddTimeoutHook((sender, e) => Console.WriteLine("Hook: device timed out."));
            firmwareUpdate.StartFirmwareUpdater();
            UpdateState updateState = Report(() => "Update: " + firmwareUpdate.GetUpdateState() + " " + firmwareUpdate.GetProgress() + "%",
                () => firmwareUpdate.GetUpdateState() == UpdateState.Complete || firmwareUpdate.GetUpdateState() == UpdateState.Failed, 600000)
                ? firmwareUpdate.GetUpdateState() : UpdateState.Failed;
            if (updateState == UpdateState.Failed)
                Console.WriteLine("Update failed: " + firmwareUpdate.GetLastErrorReason());
            succeeded = updateState == UpdateState.Complete;
        }
        else
            succeeded = !resetVersion && (devState == DevState.AlreadyUpdatedBySameVersion || devState == DevState.UpdateNotNeeded);

        // Shutdown as TryClosing: both terminate signals, wait, then abort and wait once more.
        firmwareUpdate.SendTerminateSignalToDeviceExistenceChecker();
        firmwareUpdate.SendTerminateSignalToRightDeviceWaiter();
        if (!WaitFor(firmwareUpdate.IsReadyToClose, 2000))
        {
            firmwareUpdate.AbortAllThreads();
            WaitFor(firmwareUpdate.IsReadyToClose, 2000);
        }
        firmwareUpdate.Dispose();
        return succeeded ? 0 : 1;
    }

    private static DevState WaitUntilSettled(FirmwareUpdate firmwareUpdate, int timeout_ms)
    {
        DevState[] settled = { DevState.OkAndNotComparing, DevState.SeparationFailed, DevState.VersionCompareFailed,
            DevState.UpdateNeeded, DevState.UpdateNotNeeded, DevState.AlreadyUpdatedBySameVersion };
        Report(() => "Device: " + firmwareUpdate.GetDevState(), () => settled.Contains(firmwareUpdate.GetDevState()), timeout_ms);
        return firmwareUpdate.GetDevState();
    }

    /// <summary>
    /// Polls every 200 ms, printing the description whenever it changes, until done or the timeout.
    /// </summary>
    private static bool Report(Func<string> describe, Func<bool> done, int timeout_ms)
    {
        string last = null;
        return WaitFor(() =>
        {
            string now = describe();
            if (now != last)
                Console.WriteLine(last = now);
            return done();
        }, timeout_ms);
    }

    private static bool WaitFor(Func<bool> condition, int timeout_ms)
    {
        long deadline = Time.Now_ms() + timeout_ms;
        while (!condition())
        {
            if (Time.Now_ms() > deadline)
                return false;
            Thread.Sleep(200);
        }
        return true;
    }
}
