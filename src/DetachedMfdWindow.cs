#pragma warning disable CA1416
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BmsMfdD3D9Viewer;

/// <summary>
/// Natives, rahmenloses und quadratisches Fenster eines losgelösten MFDs, das dem Hauptfenster
/// gehört. Ziehen verschiebt es, Strg + Mausrad skaliert es um genau 1 px je Raster, Esc,
/// Rechtsklick oder Schließen holen es zurück. Seine Nachrichten kommen über
/// NativeWindow.PumpMessages.
/// </summary>
internal sealed class DetachedMfdWindow : IDisposable
{
    /// <summary>
    /// Win32 messages, styles and flags, as in the Windows headers.
    /// </summary>
    private const uint WmMouseMove = 0x0200;
    private const uint WmLeftButtonDown = 0x0201;
    private const uint WmMouseWheel = 0x020A;
    private const uint WmCaptureChanged = 0x0215;
    private const uint WsPopup = 0x80000000;
    private const long MkControl = 0x0008;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoZOrder = 0x0004;
    private const uint SwpNoActivate = 0x0010;

    /// <summary>
    /// One wheel notch is 120 units; smaller steps add up until they make one.
    /// </summary>
    private const int WheelNotch = 120;
    private const int DefaultSize = 400;
    private const int DefaultMargin = 100;
    private const int MinimumSize = 64;
    private static readonly long OverlayTicks = Stopwatch.Frequency * 3 / 2;

    private readonly string _className;
    private readonly NativeWindow.WindowProcedure _procedure;
    private readonly Action<DetachedMfdPlacement> _placementChanged;
    private int _size;
    private int _wheelRemainder;
    private bool _resizePending;
    private long _overlayUntil;
    private NativeWindow.Point? _dragOffset;

    /// <summary>
    /// Without a stored placement the window opens at a default place, left and right side by side,
    /// and reports that placement so it is stored like any other.
    /// </summary>
    public DetachedMfdWindow(MfdViewMode side, IntPtr owner, DetachedMfdPlacement? placement, Action<DetachedMfdPlacement> placementChanged)
    {
        Side = side;
        _placementChanged = placementChanged;
        _className = $"{ViewerIdentity.ApplicationId}.{side}";
        _procedure = NativeWindow.Guard(Procedure);
        _size = placement?.Size ?? DefaultSize;
        var x = placement?.X ?? (side == MfdViewMode.Left ? DefaultMargin : 2 * DefaultMargin + DefaultSize);
        var y = placement?.Y ?? DefaultMargin;
        Handle = NativeWindow.CreateNativeWindow(_className, _procedure, ViewerIdentity.WindowTitlePrefix,
            WsPopup | NativeWindow.WsVisible, x, y, _size, _size, owner, IntPtr.Zero);
        if (placement is null) ReportPlacement();
    }

    public MfdViewMode Side { get; }
    public IntPtr Handle { get; }
    public int ClientWidth => NativeWindow.ClientSize(Handle).Width;
    public int ClientHeight => NativeWindow.ClientSize(Handle).Height;
    public bool IsClosed { get; private set; }

    /// <summary>
    /// The new size, for example "401 x 401", while scaling and for a moment after it; else null.
    /// </summary>
    public string? ActiveSizeOverlay => Stopwatch.GetTimestamp() < _overlayUntil ? $"{_size} x {_size}" : null;

    public bool TryConsumeResize(out int width, out int height)
    {
        width = height = _size;
        if (!_resizePending) return false;
        _resizePending = false;
        return true;
    }

    public void SetTitle(string text) => NativeWindow.SetWindowText(Handle, text);

    public void Dispose() => NativeWindow.DestroyNativeWindow(Handle, _className);

    private IntPtr Procedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case WmLeftButtonDown:
                // The offset of the cursor from the window's corner is kept while the button is held.
                NativeWindow.GetCursorPos(out var start);
                GetWindowRect(window, out var rect);
                _dragOffset = new NativeWindow.Point { X = start.X - rect.Left, Y = start.Y - rect.Top };
                SetCapture(window);
                return IntPtr.Zero;
            case WmMouseMove when _dragOffset is { } offset:
                NativeWindow.GetCursorPos(out var cursor);
                SetWindowPos(window, IntPtr.Zero, cursor.X - offset.X, cursor.Y - offset.Y, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate);
                return IntPtr.Zero;
            case NativeWindow.WmLeftButtonUp when _dragOffset is not null:
                // Releasing the capture ends the drag through WM_CAPTURECHANGED.
                ReleaseCapture();
                return IntPtr.Zero;
            case WmCaptureChanged when _dragOffset is not null:
                _dragOffset = null;
                ReportPlacement();
                return IntPtr.Zero;
            case WmMouseWheel when ((long)wParam & MkControl) != 0:
                Scale((short)((long)wParam >> 16));
                return IntPtr.Zero;
            case NativeWindow.WmKeyDown when (int)wParam == NativeWindow.VkEscape:
            case NativeWindow.WmRightButtonUp:
            case NativeWindow.WmClose:
                IsClosed = true;
                return IntPtr.Zero;
            case NativeWindow.WmEraseBackground:
                return 1;
        }
        return NativeWindow.DefWindowProc(window, message, wParam, lParam);
    }

    /// <summary>
    /// Exactly 1 px per notch, for example 400 x 400 to 403 x 403 for three notches forward. The
    /// window stays square and keeps its top-left corner.
    /// </summary>
    private void Scale(int delta)
    {
        _overlayUntil = Stopwatch.GetTimestamp() + OverlayTicks;
        _wheelRemainder += delta;
        var notches = _wheelRemainder / WheelNotch;
        if (notches == 0) return;

        _wheelRemainder -= notches * WheelNotch;
        _size = Math.Max(MinimumSize, _size + notches);
        SetWindowPos(Handle, IntPtr.Zero, 0, 0, _size, _size, SwpNoMove | SwpNoZOrder | SwpNoActivate);
        _resizePending = true;
        ReportPlacement();
    }

    private void ReportPlacement()
    {
        GetWindowRect(Handle, out var rect);
        _placementChanged(new DetachedMfdPlacement { X = rect.Left, Y = rect.Top, Size = _size });
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetWindowRect(IntPtr window, out NativeWindow.Rect rect);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr SetCapture(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool ReleaseCapture();
}
