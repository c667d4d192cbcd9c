using System.Linq;
using DFULibrary;
using Xunit;

public class FileCheckTests
{
    private static FirmwareUpdate FileCheck()
    {
        FirmwareUpdate firmwareUpdate = new FirmwareUpdate();
        firmwareUpdate.StartFileCheck();
        return firmwareUpdate;
    }

    [Fact]
    public void ChoosesTheHighestValidVersionNumerically()
    {
        byte[] notAContainer = Tsp.Package("9.0.0", 100);
        using (new Bench(Tsp.Container("1.9.5", Tsp.Package("1.9.5", 100)), Tsp.Container("1.10.0", Tsp.Package("1.10.0", 100)), notAContainer))
        {
            FirmwareUpdate firmwareUpdate = FileCheck();
            Assert.Equal(FileState.Ok, firmwareUpdate.GetFileState());
            Assert.Equal("1.10.0", firmwareUpdate.GetFileVersion());
            Bench.Close(firmwareUpdate);
        }
    }

    [Fact]
    public void NoTspFileIsNotFound()
    {
        using (new Bench())
        {
            FirmwareUpdate firmwareUpdate = FileCheck();
            Assert.Equal(FileState.NotFound, firmwareUpdate.GetFileState());
            Assert.Equal("FileCheck() Error: No File", firmwareUpdate.GetLastErrorReason());
            Bench.Close(firmwareUpdate);
        }
    }

    [Theory]
    [InlineData("signature", "Bad File: signature not matching")]
    [InlineData("package length", "Bad File: file length unmatching")]
    [InlineData("package signature", "Bad File: invalid package included")]
    [InlineData("short package", "Bad File: package header missing")]
    public void ABadContainerIsFoundButBad(string fault, string reason)
    {
        byte[] container;
        if (fault == "signature")
        {
            container = Tsp.Container("1.0.0", Tsp.Package("1.0.0", 100));
            container[container.Length - 1] ^= 0xFF;
        }
        else if (fault == "package length")
            container = Tsp.Container("1.0.0", Tsp.Package("1.0.0", 100), Tsp.Package("1.0.0", 100, declaredExtra: 8));
        else if (fault == "package signature")
        {
            byte[] package = Tsp.Package("1.0.0", 100);
            package[150] ^= 0xFF;
            container = Tsp.Container("1.0.0", package);
        }
        else
            container = Tsp.Container("1.0.0", Tsp.Package("1.0.0", 100), new byte[100]);

        using (new Bench(container))
        {
            FirmwareUpdate firmwareUpdate = FileCheck();
            Assert.Equal(FileState.FoundButBad, firmwareUpdate.GetFileState());
            Assert.Equal("FileCheck() Error: " + reason, firmwareUpdate.GetLastErrorReason());
            Bench.Close(firmwareUpdate);
        }
    }
}
