using System;
using System.IO;
using System.Threading;
using DFULibrary;
using Xunit;

// The stand-in device and the updater share process-wide state (the working directory, the
// STDFU_STUB_FLASH variable, the native device), so every test runs one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary working folder for .tsp files and a flash file for the stand-in device.
/// </summary>
internal sealed class Bench : IDisposable
{
    private const uint FLASH_BASE = 0x08000000;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "dfu-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string previousDirectory = Directory.GetCurrentDirectory();
    private readonly string flashPath;

    public Bench(params byte[][] tspFiles)
    {
        Directory.CreateDirectory(folder);
        for (int i = 0; i < tspFiles.Length; i++)
            File.WriteAllBytes(Path.Combine(folder, "firmware" + i + ".tsp"), tspFiles[i]);
        flashPath = Path.Combine(folder, "flash.bin");
        Environment.SetEnvironmentVariable("STDFU_STUB_FLASH", flashPath);
        Directory.SetCurrentDirectory(folder);
    }

    /// <summary>
    /// Plugs in a blank device, with the given bytes written at the address when there are any.
    /// </summary>
    public void PlugIn(uint address = FLASH_BASE, byte[] data = null)
    {
        using (FileStream flash = File.Create(flashPath))
        {
            if (data == null)
                return;
            byte[] erased = new byte[address - FLASH_BASE];
            for (int i = 0; i < erased.Length; i++)
                erased[i] = 0xFF;
            flash.Write(erased, 0, erased.Length);
            flash.Write(data, 0, data.Length);
        }
    }

    public void Unplug()
    {
        File.Delete(flashPath);
    }

    public static bool WaitFor(Func<bool> condition, int timeout_ms)
    {
        long deadline = Time.Now_ms() + timeout_ms;
        while (!condition())
        {
            if (Time.Now_ms() > deadline)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>
    /// Starts the file check and the device waiter as the main window does, and waits until the
    /// device state is one that the window ends its check on.
    /// </summary>
    public static FirmwareUpdate Check(int timeout_ms = 15000)
    {
        FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
        firmwareUpdate.StartFileCheck();
        firmwareUpdate.StartRightDeviceWaiter();
        WaitFor(() => firmwareUpdate.GetDevState() >= DevState.OkAndNotComparing && firmwareUpdate.GetDevState() != DevState.OkAndVersionComparing, timeout_ms);
        return firmwareUpdate;
    }

    /// <summary>
    /// Ends an updater as the main window's TryClosing does.
    /// </summary>
    public static bool Close(FirmwareUpdate firmwareUpdate)
    {
        firmwareUpdate.SendTerminateSignalToDeviceExistenceChecker();
        firmwareUpdate.SendTerminateSignalToRightDeviceWaiter();
        bool ready = WaitFor(firmwareUpdate.IsReadyToClose, 2000);
        firmwareUpdate.Dispose();
        return ready;
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(previousDirectory);
        Environment.SetEnvironmentVariable("STDFU_STUB_FLASH", null);
        Directory.Delete(folder, true);
    }
}
