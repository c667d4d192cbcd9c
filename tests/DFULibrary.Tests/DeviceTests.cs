using System.Threading;
using DFULibrary;
using Xunit;

public class DeviceTests
{
    private const uint WRITE_ADDRESS = 0x08040000;
    private static readonly byte[] Firmware = Tsp.Container("1.2.3", Tsp.Package("1.2.3", 1000));

    [Fact]
    public void ABlankDeviceNeedsTheUpdate()
    {
        using (Bench bench = new Bench(Firmware))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(DevState.UpdateNeeded, firmwareUpdate.GetDevState());
            Assert.Equal(DevExistence.Exists, firmwareUpdate.GetDevExistence());
            Assert.Equal(FirmwareUpdate.UNDECODABLE_VERSION_DISPLAY, firmwareUpdate.GetDeviceVersion());
            Bench.Close(firmwareUpdate);
        }
    }

    [Theory]
    [InlineData("1.2.3", 0, DevState.AlreadyUpdatedBySameVersion)]
    [InlineData("1.10.0", 0, DevState.UpdateNotNeeded)]
    [InlineData("1.2.2", 0, DevState.UpdateNeeded)]
    [InlineData("1.2.3", 0xFF, DevState.UpdateNeeded)]
    public void TheDeviceVersionDecides(string deviceVersion, byte userData0, DevState expected)
    {
        using (Bench bench = new Bench(Firmware))
        {
            bench.PlugIn(WRITE_ADDRESS, Tsp.DeviceHeader(deviceVersion, userData0));
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(expected, firmwareUpdate.GetDevState());
            Assert.Equal(userData0 == 0 ? deviceVersion : FirmwareUpdate.UNDECODABLE_VERSION_DISPLAY, firmwareUpdate.GetDeviceVersion());
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void UnpluggingDuringTheComparisonFailsItAndCallsAHookAddedBeforeTheOpen()
    {
        using (Bench bench = new Bench(Firmware))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
            int disconnects = 0;
            firmwareUpdate.AddDisconnectedHook((sender, e) => Interlocked.Increment(ref disconnects));
            firmwareUpdate.StartFileCheck();
            firmwareUpdate.StartRightDeviceWaiter();
            Assert.True(Bench.WaitFor(() => firmwareUpdate.GetDevState() == DevState.OkAndVersionComparing, 15000));
            bench.Unplug();
            Assert.True(Bench.WaitFor(() => firmwareUpdate.GetDevState() == DevState.VersionCompareFailed, 5000));
            Assert.True(disconnects > 0);
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void WithoutAFileTheOpenedDeviceIsNotCompared()
    {
        using (Bench bench = new Bench())
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(DevState.OkAndNotComparing, firmwareUpdate.GetDevState());
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void APackageLargerThanTheWriteSectorCannotBeSeparated()
    {
        using (Bench bench = new Bench(Tsp.Container("1.2.3", Tsp.Package("1.2.3", 128 * 1024))))
        {
            bench.PlugIn();
            FirmwareUpdate firmwareUpdate = Bench.Check();
            Assert.Equal(DevState.SeparationFailed, firmwareUpdate.GetDevState());
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void WithoutADeviceTheWaiterKeepsWaiting()
    {
        using (new Bench(Firmware))
        {
            FirmwareUpdate firmwareUpdate = Bench.Check(1500);
            Assert.Equal(DevState.StartedCheckingDevice, firmwareUpdate.GetDevState());
            Assert.Equal(DevExistence.DoesntExist, firmwareUpdate.GetDevExistence());
            Bench.Close(firmwareUpdate);
        }
    }
}
