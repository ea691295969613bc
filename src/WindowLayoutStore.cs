/*
 * Keeps each side's detached placement in a JSON file, and every public operation runs its read,
 * modify and write under one named mutex so that processes do not interleave. Load turns read
 * failures into "no placement", while Save and Clear read without that tolerance, so an unreadable
 * file raises an error instead of being overwritten with an empty layout that drops the other
 * side. Writes go to a per-process temporary file that is then moved over the settings file. Clear
 * deletes the file once neither side has a placement.
 */
using System.IO;
using System.Text.Json;

namespace BmsMfdD3D9Viewer;

/// <summary>
/// Stores the placement of detached MFD windows. The path comes from the
/// RENRIZA_MFD_GDI_LAYOUT_PATH environment variable or defaults to
/// LocalAppData\RenriZa\BmsMfdGdiViewer\window-layout.json; access is guarded by the
/// Mutex "Local\RenriZa.BmsMfdGdiViewer.WindowLayout".
/// </summary>
internal static class WindowLayoutStore
{
    private const string MutexPrefix = @"Local\RenriZa.";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The path is worked out again on every access, and a relative configured path resolves
    /// against the current directory.
    /// </summary>
    public static string SettingsPath =>
        Environment.GetEnvironmentVariable(ViewerIdentity.LayoutEnvironmentVariable) is var configured && !string.IsNullOrWhiteSpace(configured)
            ? Path.GetFullPath(configured)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenriZa", ViewerIdentity.ApplicationId, "window-layout.json");

    public static DetachedMfdPlacement? Load(MfdViewMode side) => WithLock(() =>
    {
        var layout = ReadLayout(true);
        var value = side == MfdViewMode.Left ? layout.Left : layout.Right;
        // A size of 0 or less counts as no placement, and callers get a new copy rather than the
        // deserialized object.
        return value is null || value.Size <= 0 ? null : new DetachedMfdPlacement
        {
            X = value.X, Y = value.Y, Size = value.Size
        };
    });

    public static void Save(MfdViewMode side, DetachedMfdPlacement placement) => WithLock(() =>
    {
        // Malformed JSON still reads as an empty layout here, so saving over a corrupt file
        // replaces it.
        var layout = ReadLayout(false);
        var value = new DetachedMfdPlacement
        {
            X = placement.X,
            Y = placement.Y,
            Size = placement.Size
        };
        if (side == MfdViewMode.Left) layout.Left = value;
        else layout.Right = value;
        WriteLayout(layout);
        // The true result only satisfies WithLock's Func<T>.
        return true;
    });

    public static void Clear(MfdViewMode side) => WithLock(() =>
    {
        var layout = ReadLayout(false);
        if (side == MfdViewMode.Left) layout.Left = null;
        else layout.Right = null;
        if (layout.Left is null && layout.Right is null)
        {
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
        }
        else WriteLayout(layout);
        return true;
    });

    private static ViewerWindowLayout ReadLayout(bool tolerateIoFailure)
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<ViewerWindowLayout>(File.ReadAllText(SettingsPath, System.Text.Encoding.UTF8), JsonOptions) ?? new ViewerWindowLayout()
                : new ViewerWindowLayout();
        }
        catch (IOException) when (tolerateIoFailure)
        {
            return new ViewerWindowLayout();
        }
        catch (UnauthorizedAccessException) when (tolerateIoFailure)
        {
            return new ViewerWindowLayout();
        }
        catch (JsonException)
        {
            return new ViewerWindowLayout();
        }
    }

    private static void WriteLayout(ViewerWindowLayout layout)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)
                                  ?? throw new InvalidOperationException("Kein Verzeichnis für den Fensterpositionsspeicher gefunden."));
        // The process id in the temporary name keeps processes from writing the same temporary
        // file.
        var temporaryPath = $"{SettingsPath}.{Environment.ProcessId}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(layout, JsonOptions), new System.Text.UTF8Encoding(false));
            // The move replaces the target in one step, and the finally removes a temporary file
            // left behind by a failed write or move.
            File.Move(temporaryPath, SettingsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static T WithLock<T>(Func<T> action)
    {
        // WaitOne allows 2 s. An AbandonedMutexException still gives this thread ownership, so it
        // counts as acquired and must be released.
        using var mutex = new Mutex(false, MutexPrefix + ViewerIdentity.ApplicationId + ".WindowLayout");
        var acquired = false;
        try
        {
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { acquired = true; }
            // The timeout is raised outside ReadLayout, so it reaches Load's callers too.
            if (!acquired) throw new IOException("Der Fensterpositionsspeicher ist vorübergehend belegt.");
            return action();
        }
        finally
        {
            if (acquired) mutex.ReleaseMutex();
        }
    }

    private sealed class ViewerWindowLayout
    {
        public DetachedMfdPlacement? Left { get; set; }
        public DetachedMfdPlacement? Right { get; set; }
        public int FormatVersion { get; set; } = 1;
    }
}
