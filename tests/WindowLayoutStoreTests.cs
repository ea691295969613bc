/*
 * Runs WindowLayoutStore against a file in a fresh temporary folder per test, chosen through an
 * environment variable that the constructor sets and Dispose clears before deleting the folder.
 * The cases cover saving and loading each side on its own, clearing one side while keeping the
 * other, deleting the file once nothing is left, and treating invalid content as no placement.
 */
namespace BmsMfdD3D9Viewer.Tests;

/// <summary>
/// Job 7: the placement of detached windows, in a file that RENRIZA_MFD_GDI_LAYOUT_PATH points
/// into a temporary folder.
/// </summary>
public sealed class WindowLayoutStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("mfd-layout-").FullName;
    private readonly string _path;

    public WindowLayoutStoreTests()
    {
        _path = Path.Combine(_folder, "layout.json");
        // The store takes its file path from this variable, so it must be set before any Save or
        // Load; the variable is process-wide.
        Environment.SetEnvironmentVariable("RENRIZA_MFD_GDI_LAYOUT_PATH", _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENRIZA_MFD_GDI_LAYOUT_PATH", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void PlacementsAreKeptPerSideUntilBothAreCleared()
    {
        WindowLayoutStore.Save(MfdViewMode.Left, new DetachedMfdPlacement { X = 10, Y = 20, Size = 401 });
        // A negative X is stored and read back unchanged.
        WindowLayoutStore.Save(MfdViewMode.Right, new DetachedMfdPlacement { X = -300, Y = 40, Size = 350 });

        var left = WindowLayoutStore.Load(MfdViewMode.Left);
        Assert.Equal((10, 20, 401), (left!.X, left.Y, left.Size));
        var right = WindowLayoutStore.Load(MfdViewMode.Right);
        Assert.Equal((-300, 40, 350), (right!.X, right.Y, right.Size));

        // Clearing one side removes only that entry; the right placement survives.
        WindowLayoutStore.Clear(MfdViewMode.Left);
        Assert.Null(WindowLayoutStore.Load(MfdViewMode.Left));
        Assert.Equal(350, WindowLayoutStore.Load(MfdViewMode.Right)!.Size);

        WindowLayoutStore.Clear(MfdViewMode.Right);
        // Once both sides are cleared, the store deletes the file rather than leaving it empty.
        Assert.False(File.Exists(_path));
    }

    [Theory]
    [InlineData("""{ "Left": { "X": 5, "Y": 6, "Size": 0 } }""")]
    [InlineData("kein JSON")]
    public void ZeroSizeOrUnreadableFileLoadsAsAbsent(string content)
    {
        // A stored Size of 0 and text that is not JSON both load as null instead of throwing.
        File.WriteAllText(_path, content);
        Assert.Null(WindowLayoutStore.Load(MfdViewMode.Left));
    }
}
