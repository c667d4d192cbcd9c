using System.Threading;
using DFULibrary;
using Xunit;

public class UpdateTests
{
    // Two packages of 70000 bytes need two chunks of the 128 KB write sector.
    private static readonly byte[] TwoChunkFirmware = Tsp.Container("2.0.1", Tsp.Package("2.0.1", 70000), Tsp.Package("2.0.1", 70000));

    private static UpdateState WaitForUpdateEnd(FirmwareUpdate firmwareUpdate)
    {
        Bench.WaitFor(() => firmwareUpdate.GetUpdateState() == UpdateState.Complete || firmwareUpdate.GetUpdateState() == UpdateState.Failed, 60000);
        return firmwareUpdate.GetUpdateState();
    }

    [Fact]
    public void AnUpdateWritesEveryChunkAndTheDeviceThenHoldsTheFileVersion()
    {
        using (Bench bench = new Bench(TwoChunkFirmware))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(DevState.UpdateNeeded, firmwareUpdate.GetDevState());
            firmwareUpdate.StartFirmwareUpdater();
            Assert.Equal(UpdateState.Complete, WaitForUpdateEnd(firmwareUpdate));
            Assert.Equal(100, firmwareUpdate.GetProgress());
            Assert.True(Bench.Close(firmwareUpdate));

            FirmwareUpdate again = Bench.Check();
            Assert.Equal(DevState.AlreadyUpdatedBySameVersion, again.GetDevState());
            Assert.Equal("2.0.1", again.GetDeviceVersion());
            Bench.Close(again);
        }
    }

    [Fact]
    public void UnpluggingDuringTheUpdateFailsItAndCallsTheDisconnectedHook()
    {
        using (Bench bench = new Bench(TwoChunkFirmware))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = Bench.Check();
            int disconnects = 0;
            firmwareUpdate.AddDisconnectedHook((sender, e) => Interlocked.Increment(ref disconnects));
            firmwareUpdate.StartFirmwareUpdater();
            bench.Unplug();
            Assert.Equal(UpdateState.Failed, WaitForUpdateEnd(firmwareUpdate));
            Assert.StartsWith("FirmwareUpdater() Error: ", firmwareUpdate.GetLastErrorReason());
            Assert.True(disconnects > 0);
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void ResetVerMakesTheNextComparisonAskForTheUpdate()
    {
        using (Bench bench = new Bench(TwoChunkFirmware))
        {
            bench.PlugIn(0x08040000, Tsp.DeviceHeader("2.0.1"));
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(DevState.AlreadyUpdatedBySameVersion, firmwareUpdate.GetDevState());
            firmwareUpdate.ResetVer();
            Bench.Close(firmwareUpdate);

            FirmwareUpdate again = Bench.Check();
            Assert.Equal(DevState.UpdateNeeded, again.GetDevState());
            Assert.Equal(FirmwareUpdate.UNDECODABLE_VERSION_DISPLAY, again.GetDeviceVersion());
            // An unplugged device cannot be written, and the reset says so.
            bench.Unplug();
            Assert.Throws<System.Exception>(() => again.ResetVer());
            Bench.Close(again);
        }
    }

    [Fact]
    public void BothTerminateSignalsLetTheUpdaterClose()
    {
        using (Bench bench = new Bench(TwoChunkFirmware))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
            firmwareUpdate.StartDeviceExistenceChecker();
            firmwareUpdate.StartFileCheck();
            firmwareUpdate.StartRightDeviceWaiter();
            Assert.False(firmwareUpdate.IsReadyToClose());
            Assert.True(Bench.Close(firmwareUpdate));
        }
    }
}
