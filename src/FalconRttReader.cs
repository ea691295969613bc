/*
 * Reads a render-to-texture image and its two MFD regions from Falcon BMS shared memory without
 * copying pixels. TryGetLayout is the single entry point: it looks for the Falcon process at most
 * once per second, opens two named read-only file mappings on demand, and checks version fields
 * and the texture header against the size stored in FlightData2. It then hands back a pointer into
 * the mapped texture. Status holds the reason for the latest outcome. The handles and views are
 * shared state; Reset drops them whenever the process id changes, and Dispose releases them.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using F4SharedMem.Headers;
using F4SharedMem.Win32;

namespace BmsMfdD3D9Viewer;

internal sealed class FalconRttReader : IDisposable
{
    /// <summary>
    /// Field offsets follow the marshaled layout of FlightData2, so reads from the raw view line up
    /// with that struct's declarations.
    /// </summary>
    private static readonly int VersionOffset = OffsetOf(nameof(FlightData2.VersionNum2));
    private static readonly int MajorOffset = OffsetOf(nameof(FlightData2.BMSVersionMajor));
    private static readonly int MinorOffset = OffsetOf(nameof(FlightData2.BMSVersionMinor));
    private static readonly int SizeOffset = OffsetOf(nameof(FlightData2.RTT_size));
    private static readonly int AreaOffset = OffsetOf(nameof(FlightData2.RTT_area));
    private static readonly int FpsOffset = OffsetOf(nameof(FlightData2.desired_RTT_FPS));
    private const int DescriptorOffset = 4;
    /// <summary>
    /// Offsets inside RTT_area, where each region is four 16-bit values (left, top, right, bottom);
    /// the right region sits 8 bytes after the left.
    /// </summary>
    private const int LeftArea = 32;
    private const int RightArea = 40;
    private const uint FileMapRead = 4;

    private nint _secondaryHandle;
    private nint _secondaryView;
    private nint _textureHandle;
    private nint _textureView;
    private int _falconPid;
    /// <summary>
    /// RefreshProcess skips the process lookup until the Stopwatch timestamp reaches this value.
    /// </summary>
    private long _nextProbe;

    public string Status { get; private set; } = "warte auf Falcon BMS 4.38";

    public bool TryGetLayout(out RttLayout layout)
    {
        layout = default;
        // Mappings are opened only once a process is known, and by then a process change has
        // already unmapped any stale views.
        if (!RefreshProcess() || !EnsureMappings()) return false;

        var version = Marshal.ReadInt32(_secondaryView, VersionOffset);
        var major = Marshal.ReadInt32(_secondaryView, MajorOffset);
        var minor = Marshal.ReadInt32(_secondaryView, MinorOffset);
        if (version != 23 || major != 4 || minor != 38)
        {
            Status = "nicht unterstützte Falcon-/FlightData2-Version";
            return false;
        }

        if (Marshal.ReadInt32(_textureView, 0) == 0)
        {
            Status = "RTT wartet auf das aktive 3D-Cockpit";
            return false;
        }

        var descriptor = Marshal.ReadInt32(_textureView, DescriptorOffset);
        // Negative sizes are taken by their magnitude. The pitch must hold at least 4 bytes per
        // pixel, so a width of 512 needs a pitch of 2048 or more.
        var height = Math.Abs(Marshal.ReadInt32(_textureView, 12));
        var width = Math.Abs(Marshal.ReadInt32(_textureView, 16));
        var pitchBytes = Marshal.ReadInt32(_textureView, 20);
        var bitCount = Marshal.ReadInt32(_textureView, 88);
        var rttWidth = U16(_secondaryView, SizeOffset);
        var rttHeight = U16(_secondaryView, SizeOffset + 2);
        if (descriptor < 124 || width <= 0 || height <= 0 || pitchBytes < width * 4 ||
            bitCount != 32 || rttWidth != width || rttHeight != height)
        {
            Status = "RTT-Texturbeschreibung ist noch nicht gültig";
            return false;
        }

        var left = Region(_secondaryView, AreaOffset + LeftArea);
        var right = Region(_secondaryView, AreaOffset + RightArea);
        if (!Valid(left, width, height) || !Valid(right, width, height))
        {
            Status = "Falcon meldet noch keine gültigen MFD-Bereiche";
            return false;
        }

        // Out-of-range rates are pinned, so 0 becomes 1 and 240 becomes 120.
        var fps = Math.Clamp(Marshal.ReadInt32(_secondaryView, FpsOffset), 1, 120);
        // Pixels start right after the descriptor, so a descriptor of 124 puts them at byte 128 of
        // the view. This pointer is usable only until Reset or Dispose unmaps the view.
        var pixels = _textureView + DescriptorOffset + descriptor;
        layout = new RttLayout(pixels, width, height, pitchBytes, left, right, fps);
        Status = "LIVE";
        return true;
    }

    private bool RefreshProcess()
    {
        var probedAt = Stopwatch.GetTimestamp();
        // Between probes the cached pid answers. Adding Stopwatch.Frequency ticks makes the
        // interval one second.
        if (probedAt < _nextProbe) return _falconPid != 0;
        _nextProbe = probedAt + Stopwatch.Frequency;

        var running = Process.GetProcessesByName("Falcon BMS");
        // If several processes match, only the first one is used.
        var pid = running.Length == 0 ? 0 : running[0].Id;
        foreach (var process in running) process.Dispose();

        // Any pid change, including the process ending, unmaps the views so they are reopened for
        // the new instance.
        if (pid == _falconPid) return pid != 0;
        Reset();
        _falconPid = pid;
        Status = pid == 0 ? "warte auf Falcon BMS 4.38" : "Falcon erkannt - warte auf RTT";
        return pid != 0;
    }

    private bool EnsureMappings()
    {
        // A mapping is opened only while its view is zero. If the texture mapping fails, the
        // secondary one stays open, and only the texture is retried on the next call.
        if (_secondaryView == 0 && !Map("FalconSharedMemoryArea2", out _secondaryHandle, out _secondaryView))
        {
            Status = "FalconSharedMemoryArea2 ist noch nicht verfügbar";
            return false;
        }

        if (_textureView == 0 && !Map("FalconTexturesSharedMemoryArea", out _textureHandle, out _textureView))
        {
            Status = "RTT-Export ist noch nicht verfügbar";
            return false;
        }

        return true;
    }

    private static bool Map(string name, out nint handle, out nint view)
    {
        handle = NativeMethods.OpenFileMapping(FileMapRead, false, name);
        if (handle == 0)
        {
            view = 0;
            return false;
        }

        view = NativeMethods.MapViewOfFile(handle, FileMapRead, 0, 0, 0);
        if (view != 0) return true;

        // A handle whose view cannot be mapped is closed, so the caller gets zero for both values.
        NativeMethods.CloseHandle(handle);
        handle = 0;
        return false;
    }

    private static RttRegion Region(nint view, int offset)
    {
        var left = U16(view, offset);
        var top = U16(view, offset + 2);
        var right = U16(view, offset + 4);
        var bottom = U16(view, offset + 6);
        // Corners are unsigned but the differences are int, so a right edge left of the left edge
        // gives a negative width; for example, left 10 and right 5 give -5, which Valid rejects.
        return new RttRegion(left, top, right - left, bottom - top);
    }

    private static bool Valid(RttRegion r, int width, int height) =>
        r.Width > 0 && r.Height > 0 && r.Left >= 0 && r.Top >= 0 && r.Right <= width && r.Bottom <= height;

    /// <summary>
    /// The value is reinterpreted as unsigned, so 0xFFFF reads as 65535 rather than -1.
    /// </summary>
    private static ushort U16(nint view, int offset) => unchecked((ushort)Marshal.ReadInt16(view, offset));
    private static int OffsetOf(string field) => (int)Marshal.OffsetOf<FlightData2>(field);

    private void Reset()
    {
        Unmap(ref _textureHandle, ref _textureView);
        Unmap(ref _secondaryHandle, ref _secondaryView);
    }

    /// <summary>
    /// Each field is zeroed after release, so repeated calls do nothing further.
    /// </summary>
    private static void Unmap(ref nint handle, ref nint view)
    {
        if (view != 0)
        {
            NativeMethods.UnmapViewOfFile(view);
            view = 0;
        }

        if (handle != 0)
        {
            NativeMethods.CloseHandle(handle);
            handle = 0;
        }
    }

    public void Dispose()
    {
        Reset();
        // Clearing the pid makes a later probe treat any running Falcon as a new instance.
        _falconPid = 0;
    }
}
