/*
 * Shows one or both MFD regions of a shared 32-bit texture in a window using GDI. Present copies
 * the requested regions row by row from the layout's raw pixel memory into a managed staging
 * array, which EnsureTexture sizes per view mode. That array is then stretched with halftoning
 * onto a back-buffer DIB section that is cleared to black and selected into a memory DC. An
 * optional text overlay is drawn on top, and the back buffer is BitBlt'ed to the window's DC. The
 * back buffer follows the client size through Resize, and each of the three phases stores its
 * duration in Stopwatch ticks.
 */
#pragma warning disable CA1416
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BmsMfdD3D9Viewer;

/// <summary>
/// Nativer GDI-Blitter: hält die BMS-Textur als normale Bitmap gecacht und kopiert
/// die linke und/oder rechte MFD-Region ohne Farbkonvertierung hinein.
/// </summary>
internal sealed class MfdRenderer : IDisposable
{
    private const uint DibRgbColors = 0;
    private const uint Srccopy = 0x00CC0020;
    private const uint Blackness = 0x00000042;
    private const int StretchHalftone = 4;

    private readonly IntPtr _window;
    private readonly IntPtr _memoryDc;
    private readonly IntPtr _font;
    private IntPtr _backBufferBitmap;
    /// <summary>
    /// This is the bitmap that was selected into the memory DC before the back buffer, and it is
    /// restored before the back buffer is deleted.
    /// </summary>
    private IntPtr _previousBitmap;
    private IntPtr _backBufferBits;
    /// <summary>
    /// Staging image of _textureWidth by _textureHeight pixels, 4 bytes each, with rows
    /// _textureWidth * 4 bytes apart; it stays empty until the first Present in a mode other than
    /// Off.
    /// </summary>
    private byte[] _pixels = Array.Empty<byte>();
    private BitmapInfo _sourceInfo;
    private int _textureWidth;
    private int _textureHeight;
    /// <summary>
    /// Together with the texture size, this decides whether EnsureTexture can reuse _pixels and
    /// _sourceInfo.
    /// </summary>
    private MfdViewMode _textureMode;
    private int _backBufferWidth;
    private int _backBufferHeight;

    /// <summary>
    /// The timings are Stopwatch timestamp differences and are set only by a Present that actually
    /// draws, never by PresentBlack.
    /// </summary>
    public long LastUploadTicks { get; private set; }
    public long LastBlitTicks { get; private set; }
    public long LastPresentTicks { get; private set; }

    public MfdRenderer(IntPtr window, int clientWidth, int clientHeight)
    {
        _window = window;
        // The size is clamped to at least 1 so that the first DIB section is valid even when the
        // client area is empty.
        _backBufferWidth = Math.Max(1, clientWidth);
        _backBufferHeight = Math.Max(1, clientHeight);
        _memoryDc = CreateCompatibleDC(IntPtr.Zero);
        if (_memoryDc == IntPtr.Zero) throw new InvalidOperationException($"CreateCompatibleDC fehlgeschlagen: {Marshal.GetLastWin32Error()}");

        // If font creation fails, _font stays zero and DrawOverlay simply draws no text.
        _font = CreateFont(
            -16, 0, 0, 0, 700,
            italic: 0,
            underline: 0,
            strikeOut: 0,
            charSet: 1,
            outputPrecision: 0,
            clipPrecision: 0,
            quality: 0,
            pitchAndFamily: 49,
            faceName: "Consolas");

        // The back buffer must exist and be selected into the memory DC before the initial black
        // frame can be cleared and copied.
        CreateBackBuffer();
        PresentBlack();
    }

    public void Resize(int width, int height)
    {
        // Zero or negative sizes keep the old buffer, and an unchanged size skips reallocation.
        if (width <= 0 || height <= 0 || (width == _backBufferWidth && height == _backBufferHeight)) return;

        _backBufferWidth = width;
        _backBufferHeight = height;
        DisposeBackBuffer();
        CreateBackBuffer();
    }

    public bool Present(RttLayout layout, MfdViewMode viewMode, string? overlayText = null)
    {
        // Off never reads the layout; it shows black plus the overlay and counts as a successful
        // present.
        if (viewMode == MfdViewMode.Off)
        {
            PresentBlack(overlayText);
            return true;
        }

        // Both regions must have a positive size in every mode, even when only one side is shown;
        // otherwise nothing is drawn and false is returned.
        if (layout.LeftMfd.Width <= 0 || layout.LeftMfd.Height <= 0
            || layout.RightMfd.Width <= 0 || layout.RightMfd.Height <= 0)
            return false;

        EnsureTexture(layout, viewMode);

        long phaseStarted = Stopwatch.GetTimestamp();
        // The array is cleared because in Both mode the shorter region leaves rows unwritten, and
        // those rows must be black rather than left over from the previous frame.
        Array.Clear(_pixels);
        unsafe
        {
            fixed (byte* destinationPointer = _pixels)
            {
                if (viewMode is MfdViewMode.Left or MfdViewMode.Both)
                    Copy(layout.PixelBase, layout.Pitch, layout.LeftMfd, destinationPointer, _textureWidth * 4, 0);
                if (viewMode is MfdViewMode.Right or MfdViewMode.Both)
                {
                    // In Both mode the right region starts right after the left one; for example,
                    // with a left width of 600 it is copied from column 600 onward.
                    int destinationX = viewMode == MfdViewMode.Both ? layout.LeftMfd.Width : 0;
                    Copy(layout.PixelBase, layout.Pitch, layout.RightMfd, destinationPointer, _textureWidth * 4, destinationX);
                }
            }
        }
        LastUploadTicks = Stopwatch.GetTimestamp() - phaseStarted;

        phaseStarted = Stopwatch.GetTimestamp();
        ClearBackBuffer();
        // The texture is fitted with its aspect ratio kept and centred, so the cleared black shows
        // as bars on the remaining sides.
        var destination = FitRectangle(_textureWidth, _textureHeight);
        unsafe
        {
            fixed (byte* sourcePointer = _pixels)
            {
                SetStretchBltMode(_memoryDc, StretchHalftone);
                // The brush origin is reset right after switching to halftone stretching, as GDI
                // expects for that mode.
                SetBrushOrgEx(_memoryDc, 0, 0, IntPtr.Zero);
                // The whole staging array is the source, and _sourceInfo describes its size and
                // row order.
                StretchDIBits(
                    _memoryDc,
                    destination.Left,
                    destination.Top,
                    destination.Width,
                    destination.Height,
                    0,
                    0,
                    _textureWidth,
                    _textureHeight,
                    (IntPtr)sourcePointer,
                    ref _sourceInfo,
                    DibRgbColors,
                    Srccopy);
            }
        }
        // The overlay is drawn after the stretch so that it lies on top, and its cost is counted
        // in the blit time.
        DrawOverlay(overlayText);
        LastBlitTicks = Stopwatch.GetTimestamp() - phaseStarted;

        phaseStarted = Stopwatch.GetTimestamp();
        CopyBackBufferToWindow();
        LastPresentTicks = Stopwatch.GetTimestamp() - phaseStarted;
        return true;
    }

    public void PresentBlack(string? overlayText = null)
    {
        ClearBackBuffer();
        DrawOverlay(overlayText);
        CopyBackBufferToWindow();
    }

    private void EnsureTexture(RttLayout layout, MfdViewMode viewMode)
    {
        // In Both mode the widths are added with overflow checking, so an impossible combined
        // width throws OverflowException.
        int width = viewMode switch
        {
            MfdViewMode.Left => layout.LeftMfd.Width,
            MfdViewMode.Right => layout.RightMfd.Width,
            _ => checked(layout.LeftMfd.Width + layout.RightMfd.Width)
        };
        // In Both mode the height is the taller region; for example, left 600x600 and right
        // 600x500 give a 1200x600 texture whose last 100 rows on the right stay black.
        int height = viewMode switch
        {
            MfdViewMode.Left => layout.LeftMfd.Height,
            MfdViewMode.Right => layout.RightMfd.Height,
            _ => Math.Max(layout.LeftMfd.Height, layout.RightMfd.Height)
        };

        // The empty-array test forces allocation on the first call even if the stored size and
        // mode happen to match.
        if (_pixels.Length != 0 && _textureWidth == width && _textureHeight == height && _textureMode == viewMode)
            return;

        _textureWidth = width;
        _textureHeight = height;
        _textureMode = viewMode;
        // The byte count is checked so an overflowing size throws instead of allocating a wrong
        // length.
        _pixels = new byte[checked(width * height * 4)];
        _sourceInfo = CreateBitmapInfo(width, height);
    }

    private void CreateBackBuffer()
    {
        var bitmapInfo = CreateBitmapInfo(_backBufferWidth, _backBufferHeight);
        // The DIB section gets the same 32-bit top-down format as the staging image, and GDI owns
        // its pixel memory.
        _backBufferBitmap = CreateDIBSection(_memoryDc, ref bitmapInfo, DibRgbColors, out _backBufferBits, IntPtr.Zero, 0);
        if (_backBufferBitmap == IntPtr.Zero || _backBufferBits == IntPtr.Zero)
            throw new InvalidOperationException($"GDI-Backbuffer konnte nicht erstellt werden: {Marshal.GetLastWin32Error()}");
        // The previous bitmap is kept because a bitmap still selected into a DC is restored out of
        // it before deletion.
        _previousBitmap = SelectObject(_memoryDc, _backBufferBitmap);
    }

    private void ClearBackBuffer()
        => PatBlt(_memoryDc, 0, 0, _backBufferWidth, _backBufferHeight, Blackness);

    private void DrawOverlay(string? text)
    {
        // Null or blank text, or a missing font, leaves the frame without an overlay.
        if (string.IsNullOrWhiteSpace(text) || _font == IntPtr.Zero) return;

        IntPtr previousFont = SelectObject(_memoryDc, _font);
        try
        {
            // If measuring fails, the method returns early, and the finally block still restores
            // the previous font.
            if (!GetTextExtentPoint32(_memoryDc, text, text.Length, out var textSize)) return;

            // The box adds 6 pixels of padding left and right and 3 pixels above and below. It is
            // centred horizontally and placed 8 pixels from the top, or higher if the buffer is
            // short. For example, a 400x300 buffer with 100x16 text gives a 112x22 box at (144,
            // 8).
            int rectWidth = Math.Max(1, textSize.Width + 12);
            int rectHeight = Math.Max(1, textSize.Height + 6);
            int rectLeft = Math.Max(0, (_backBufferWidth - rectWidth) / 2);
            int rectTop = Math.Min(8, Math.Max(0, _backBufferHeight - rectHeight));
            // The box is clipped to the back buffer, so in a very small window it can shrink to
            // nothing and the overlay is skipped.
            rectWidth = Math.Min(rectWidth, _backBufferWidth - rectLeft);
            rectHeight = Math.Min(rectHeight, _backBufferHeight - rectTop);
            if (rectWidth <= 0 || rectHeight <= 0) return;

            var rect = new NativeRect(rectLeft, rectTop, rectLeft + rectWidth, rectTop + rectHeight);
            // The brush is created and deleted on each call, so no brush handle outlives the
            // overlay.
            IntPtr brush = CreateSolidBrush(0x00241B09);
            if (brush != IntPtr.Zero)
            {
                FillRect(_memoryDc, ref rect, brush);
                DeleteObject(brush);
            }

            // Transparent background mode stops TextOut from painting its own background over the
            // filled box.
            SetBkMode(_memoryDc, 1);
            SetTextColor(_memoryDc, 0x00E8E800);
            TextOut(_memoryDc, rectLeft + 6, rectTop + 3, text, text.Length);
        }
        finally
        {
            SelectObject(_memoryDc, previousFont);
        }
    }

    private void CopyBackBufferToWindow()
    {
        // The window DC is fetched for each copy and always released; if it cannot be obtained,
        // this frame is dropped silently.
        IntPtr windowDc = GetDC(_window);
        if (windowDc == IntPtr.Zero) return;
        try
        {
            BitBlt(windowDc, 0, 0, _backBufferWidth, _backBufferHeight, _memoryDc, 0, 0, Srccopy);
            // GdiFlush sends the queued GDI work now, so the measured present time includes it.
            GdiFlush();
        }
        finally
        {
            ReleaseDC(_window, windowDc);
        }
    }

    private FittedRectangle FitRectangle(int sourceWidth, int sourceHeight)
    {
        // The scale is the smaller of the two axis ratios; for example, an 800x600 buffer and a
        // 1200x600 texture give scale 0.667, a size of 800x400 and an offset of (0, 100).
        double scale = Math.Min((double)_backBufferWidth / sourceWidth, (double)_backBufferHeight / sourceHeight);
        int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        return new FittedRectangle((_backBufferWidth - width) / 2, (_backBufferHeight - height) / 2, width, height);
    }

    // Negative Höhe: Top-down-DIB mit 32 Bit BGRA.
    private static BitmapInfo CreateBitmapInfo(int width, int height) => new()
    {
        Header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
            Compression = 0,
            SizeImage = (uint)checked(width * height * 4)
        }
    };

    /// <summary>
    /// There are no bounds checks here, so the region must lie inside the source surface and fit at
    /// destinationX inside the destination rows; each row is region.Width * 4 bytes.
    /// </summary>
    private static unsafe void Copy(nint pixelBase, int sourcePitch, RttRegion region, byte* destination, int destinationPitch, int destinationX)
    {
        byte* source = (byte*)pixelBase + (region.Top * sourcePitch) + (region.Left * 4);
        for (int row = 0; row < region.Height; row++)
            Buffer.MemoryCopy(source + (row * sourcePitch), destination + (row * destinationPitch) + (destinationX * 4), region.Width * 4, region.Width * 4);
    }

    /// <summary>
    /// Handles are zeroed after release, so repeated calls, as from Resize and then Dispose, do
    /// nothing twice.
    /// </summary>
    private void DisposeBackBuffer()
    {
        if (_previousBitmap != IntPtr.Zero)
        {
            SelectObject(_memoryDc, _previousBitmap);
            _previousBitmap = IntPtr.Zero;
        }
        if (_backBufferBitmap != IntPtr.Zero)
        {
            DeleteObject(_backBufferBitmap);
            _backBufferBitmap = IntPtr.Zero;
        }
        _backBufferBits = IntPtr.Zero;
    }

    public void Dispose()
    {
        DisposeBackBuffer();
        if (_font != IntPtr.Zero) DeleteObject(_font);
        // The memory DC is deleted last, after the back buffer is deselected and deleted and the
        // font is freed.
        DeleteDC(_memoryDc);
    }

    private readonly record struct FittedRectangle(int Left, int Top, int Width, int Height);

    /// <summary>
    /// Its field order matches the Win32 RECT that FillRect expects.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public NativeRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    /// <summary>
    /// Its layout matches BITMAPINFO with a single colour entry, and it is passed by reference to
    /// CreateDIBSection and StretchDIBits.
    /// </summary>
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        public uint Colors;
    }

    /// <summary>
    /// Its field order matches the Win32 BITMAPINFOHEADER, which is why Size is filled with its
    /// marshalled size.
    /// </summary>
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    private struct NativeSize
    {
        public int Width;
        public int Height;
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    /// <summary>
    /// SetLastError is enabled on the calls whose failure messages read Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool PatBlt(IntPtr dc, int x, int y, int width, int height, uint operation);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool BitBlt(IntPtr destinationDc, int x, int y, int width, int height, IntPtr sourceDc, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int StretchDIBits(IntPtr dc, int xDestination, int yDestination, int destinationWidth, int destinationHeight,
        int xSource, int ySource, int sourceWidth, int sourceHeight, IntPtr bits, ref BitmapInfo info, uint usage, uint operation);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previousPoint);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern bool GdiFlush();

    /// <summary>
    /// The explicit entry point binds to the Unicode variant, matching the UTF-16 face name string.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateFontW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFont(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet, uint outputPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string faceName);

    /// <summary>
    /// The length passed is text.Length in UTF-16 code units, matching the Unicode entry point.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32(IntPtr dc, string text, int length, out NativeSize size);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern IntPtr CreateSolidBrush(uint color);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int FillRect(IntPtr dc, ref NativeRect rect, IntPtr brush);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int SetBkMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern uint SetTextColor(IntPtr dc, uint color);

    [DllImport("gdi32.dll", EntryPoint = "TextOutW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool TextOut(IntPtr dc, int x, int y, string text, int length);
}
