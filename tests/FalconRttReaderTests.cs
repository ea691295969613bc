using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BmsMfdD3D9Viewer.Tests;

/// <summary>
/// Jobs 3 and 4: FalconRttReader against the Falcon BMS stand-in in stubs/FalconBms, started as a
/// process from its build output. Its shared-memory areas have fixed names, so these tests never
/// run beside each other.
/// </summary>
public sealed class FalconRttReaderTests
{
    [Fact]
    public void LiveLayoutCarriesTheStandInsTextureRegionsAndRate()
    {
        using var falcon = StartFalcon("--fps", "45", "--left", "10,20,410,420", "--right", "500,30,880,410");
        using var reader = new FalconRttReader();

        Assert.True(reader.TryGetLayout(out var layout), reader.Status);
        Assert.Equal("LIVE", reader.Status);
        Assert.Equal((1024, 512, 4096, 45), (layout.Width, layout.Height, layout.Pitch, layout.ExportFps));
        Assert.Equal(new RttRegion(10, 20, 400, 400), layout.LeftMfd);
        Assert.Equal(new RttRegion(500, 30, 380, 380), layout.RightMfd);
        // The stand-in paints the left MFD green, in B, G, R, A order.
        var corner = layout.PixelBase + layout.LeftMfd.Top * layout.Pitch + layout.LeftMfd.Left * 4;
        Assert.Equal(0xFF00C800, unchecked((uint)Marshal.ReadInt32(corner)));
    }

    [Fact]
    public void OtherFalconVersionsAndAMissingFalconAreReportedAsStatus()
    {
        using (var falcon = StartFalcon("--version", "4.37"))
        using (var reader = new FalconRttReader())
        {
            Assert.False(reader.TryGetLayout(out _));
            Assert.Equal("nicht unterstützte Falcon-/FlightData2-Version", reader.Status);
        }

        using var waiting = new FalconRttReader();
        Assert.False(waiting.TryGetLayout(out _));
        Assert.Equal("warte auf Falcon BMS 4.38", waiting.Status);
    }

    /// <summary>
    /// Returns once the stand-in has written its first frame, which it tells with its first line.
    /// </summary>
    private static StandIn StartFalcon(params string[] arguments)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = output.Parent!.Name;
        var root = output.Parent.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "FalconBms", "bin", configuration, "net10.0",
            OperatingSystem.IsWindows() ? "Falcon BMS.exe" : "Falcon BMS"), arguments) { RedirectStandardOutput = true };
        var process = Process.Start(start)!;
        Assert.NotNull(process.StandardOutput.ReadLine());
        return new StandIn(process);
    }

    private sealed class StandIn(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            process.Dispose();
            // Killed, the stand-in cannot remove its files under /dev/shm; on Windows its mappings end with it.
            if (!OperatingSystem.IsWindows())
                foreach (var area in new[] { "FalconSharedMemoryArea2", "FalconTexturesSharedMemoryArea" })
                    File.Delete(Path.Combine("/dev/shm", area));
        }
    }
}
