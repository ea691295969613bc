/*
 * Creates the main Win32 window with its menu bar and tray icon, and turns its messages into
 * pending requests (view mode, detach toggle, client resize, quit) that sit in fields until they
 * are read. Program calls PumpMessages once per pass and then the TryConsume methods, each of
 * which hands a request over once and clears it. Any procedure wrapped by Guard, including the
 * detached windows', parks its exception instead of throwing it into native code, and the next
 * PumpMessages throws it. The static helpers that register a class, open a window, destroy it and
 * measure its client area are shared with DetachedMfdWindow. Dispose removes the tray icon before
 * destroying the window.
 */
#pragma warning disable CA1416
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace BmsMfdD3D9Viewer;

/// <summary>
/// Natives Win32-Hauptfenster mit den Menüs MFD und Fenster, den Tasten L, R, B und Escape, dem
/// Tray-Symbol und den Meldungsfenstern. Program holt die Wünsche des Benutzers über die
/// TryConsume-Methoden ab.
/// </summary>
internal sealed class NativeWindow : IDisposable
{
    /// <summary>
    /// Win32 messages, styles and flags, as in the Windows headers. The internal ones are shared
    /// with DetachedMfdWindow.
    /// </summary>
    internal const uint WmClose = 0x0010;
    internal const uint WmEraseBackground = 0x0014;
    internal const uint WmKeyDown = 0x0100;
    internal const uint WmLeftButtonUp = 0x0202;
    internal const uint WmRightButtonUp = 0x0205;
    internal const int VkEscape = 0x1B;
    private const uint WmSize = 0x0005;
    private const uint WmQuit = 0x0012;
    private const uint WmCommand = 0x0111;
    /// <summary>
    /// 0x8000 is WM_APP, so this is a private message id; the shell posts it to this window for
    /// tray icon events, with the mouse message in lParam.
    /// </summary>
    private const uint TrayMessage = 0x8000 + 1;
    private const int SizeMinimized = 1;
    internal const uint WsVisible = 0x10000000;
    private const uint WsOverlappedWindow = 0x00CF0000;
    /// <summary>
    /// The unchecked cast is needed because 0x80000000 does not fit an int; as x and y it lets
    /// Windows choose the position.
    /// </summary>
    private const int CwUseDefault = unchecked((int)0x80000000);
    private const int SwHide = 0;
    private const int SwShow = 5;
    private const int SwMinimize = 6;
    private const int SwRestore = 9;
    private const uint MfString = 0x0000;
    private const uint MfPopup = 0x0010;
    private const uint MfChecked = 0x0008;
    private const uint TpmRightButton = 0x0002;
    private const uint TpmReturnCommand = 0x0100;
    private const uint NimAdd = 0;
    private const uint NimDelete = 2;
    private const uint NifMessage = 0x1;
    private const uint NifIcon = 0x2;
    private const uint NifTip = 0x4;
    private const uint MbIconError = 0x10;
    private const uint MbIconInformation = 0x40;
    private const uint PmRemove = 1;
    private const int IdcArrow = 32512;
    private const int IdiApplication = 32512;

    /// <summary>
    /// Menu command ids. The MFD entries follow MfdViewMode's order Left, Right, Both.
    /// </summary>
    private const int MenuLeft = 1;
    private const int MenuRight = 2;
    private const int MenuBoth = 3;
    private const int MenuDetachLeft = 11;
    private const int MenuDetachRight = 12;
    /// <summary>
    /// The tray ids are kept apart from the menu ids, so OnCommand can handle menu bar and tray
    /// menu commands in one switch.
    /// </summary>
    private const int TrayShow = 21;
    private const int TrayHide = 22;
    private const int TrayQuit = 23;

    /// <summary>
    /// The detached windows register the names ApplicationId.Left and ApplicationId.Right, so each
    /// class name is registered only once at a time.
    /// </summary>
    private const string ClassName = ViewerIdentity.ApplicationId + ".Main";

    /// <summary>
    /// An exception must not leave a window procedure, where it would end the process without the
    /// error box; it waits here until PumpMessages throws it on to Program.
    /// </summary>
    private static ExceptionDispatchInfo? _procedureFailure;

    /// <summary>
    /// The delegate is kept in a field because native code keeps only its function pointer; without
    /// this reference the garbage collector could free it while the window still receives messages.
    /// </summary>
    private readonly WindowProcedure _procedure;
    private readonly IntPtr _mfdMenu;
    private readonly IntPtr _windowMenu;
    /// <summary>
    /// Kept so that Dispose can hand the same window and Id back to NIM_DELETE.
    /// </summary>
    private NotifyIconData _tray;
    private bool _quitRequested;
    /// <summary>
    /// Null means nothing is waiting; a newer request replaces an older one that was not yet
    /// consumed, so only the latest is seen.
    /// </summary>
    private MfdViewMode? _pendingMode;
    private MfdViewMode? _pendingDetachToggle;
    private (int Width, int Height)? _pendingResize;

    public NativeWindow(string title, int clientWidth, int clientHeight, MfdViewMode initialMode)
    {
        _procedure = Guard(Procedure);
        _mfdMenu = CreatePopupMenu();
        AppendMenu(_mfdMenu, MfString, MenuLeft, "&Links\tL");
        AppendMenu(_mfdMenu, MfString, MenuRight, "&Rechts\tR");
        AppendMenu(_mfdMenu, MfString, MenuBoth, "&Beide\tB");
        _windowMenu = CreatePopupMenu();
        AppendMenu(_windowMenu, MfString, MenuDetachLeft, "&Linkes MFD loslösen");
        AppendMenu(_windowMenu, MfString, MenuDetachRight, "&Rechtes MFD loslösen");
        var menuBar = CreateMenu();
        AppendMenu(menuBar, MfPopup, _mfdMenu, "&MFD");
        AppendMenu(menuBar, MfPopup, _windowMenu, "&Fenster");
        // The menu handles exist before the window does, so the radio mark can be set here.
        CheckMode(initialMode);

        // The outer size is computed so that the client area, below the menu bar, has the asked size.
        var frame = new Rect { Right = clientWidth, Bottom = clientHeight };
        // The rectangle grows outwards on every side, so Left and Top turn negative; if the frame
        // adds 8 px per side to an 800 px wide client, Left is -8, Right 808 and the width is 816.
        AdjustWindowRectEx(ref frame, WsOverlappedWindow, true, 0);
        // The menu bar is handed to the window, which destroys it together with itself.
        Handle = CreateNativeWindow(ClassName, _procedure, title, WsOverlappedWindow | WsVisible,
            CwUseDefault, CwUseDefault, frame.Right - frame.Left, frame.Bottom - frame.Top, IntPtr.Zero, menuBar);

        // Size tells the shell which layout of the structure it gets; CallbackMessage makes icon
        // clicks arrive as TrayMessage.
        _tray = new NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NotifyIconData>(),
            Window = Handle,
            Id = 1,
            Flags = NifMessage | NifIcon | NifTip,
            CallbackMessage = TrayMessage,
            Icon = LoadIcon(IntPtr.Zero, IdiApplication),
            Tip = ViewerIdentity.ProductName
        };
        Shell_NotifyIcon(NimAdd, ref _tray);
    }

    internal delegate IntPtr WindowProcedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    public IntPtr Handle { get; }
    public int ClientWidth => ClientSize(Handle).Width;
    public int ClientHeight => ClientSize(Handle).Height;

    public static void ShowInformation(string text) => MessageBox(IntPtr.Zero, text, ViewerIdentity.ProductName, MbIconInformation);

    public static void ShowError(string text) => MessageBox(IntPtr.Zero, text, ViewerIdentity.ProductName, MbIconError);

    /// <summary>
    /// Dispatches every waiting message of this thread, the detached windows' too. False once the
    /// program is to end.
    /// </summary>
    public bool PumpMessages()
    {
        // A zero window and zero filters take every message of this thread, so the detached
        // windows' messages are dispatched here too; once quit is requested, messages still queued
        // are left.
        while (!_quitRequested && PeekMessage(out var message, IntPtr.Zero, 0, 0, PmRemove))
        {
            // PeekMessage hands WM_QUIT over like any other message, so it is checked here to end
            // the loop.
            if (message.Value == WmQuit) _quitRequested = true;
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }
        // Cleared before throwing, so the same failure is not thrown again by the next call.
        var failure = _procedureFailure;
        _procedureFailure = null;
        failure?.Throw();
        return !_quitRequested;
    }

    public bool TryConsumeViewMode(out MfdViewMode mode) => TryConsume(ref _pendingMode, out mode);

    public bool TryConsumeDetachToggle(out MfdViewMode side) => TryConsume(ref _pendingDetachToggle, out side);

    public bool TryConsumeResize(out int width, out int height)
    {
        // With nothing pending the value is the default (0, 0), so width and height are zero when
        // false is returned.
        var consumed = TryConsume(ref _pendingResize, out var size);
        (width, height) = size;
        return consumed;
    }

    public void SetTitle(string text) => SetWindowText(Handle, text);

    /// <summary>
    /// Flag 0 here is both unchecked and by command, so the id names the menu entry rather than its
    /// position.
    /// </summary>
    public void SetDetachedState(MfdViewMode side, bool detached) =>
        CheckMenuItem(_windowMenu, side == MfdViewMode.Left ? MenuDetachLeft : MenuDetachRight, detached ? MfChecked : 0);

    public void Dispose()
    {
        // The icon is removed while Handle still names a live window.
        Shell_NotifyIcon(NimDelete, ref _tray);
        DestroyNativeWindow(Handle, ClassName);
    }

    /// <summary>
    /// Registers a window class of that name for the procedure and opens a window of it. The
    /// class has no background brush: the renderer paints the whole client area.
    /// </summary>
    internal static IntPtr CreateNativeWindow(string className, WindowProcedure procedure, string title, uint style,
        int x, int y, int width, int height, IntPtr owner, IntPtr menu)
    {
        // Style stays zero; the icon and arrow cursor are the system's.
        var windowClass = new WindowClass
        {
            Size = (uint)Marshal.SizeOf<WindowClass>(),
            Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
            Instance = GetModuleHandle(null),
            Icon = LoadIcon(IntPtr.Zero, IdiApplication),
            Cursor = LoadCursor(IntPtr.Zero, IdcArrow),
            ClassName = className
        };
        // Registering fails if a class of that name is still registered; the Win32 error number
        // goes into the message.
        if (RegisterClassEx(ref windowClass) == 0)
            throw new InvalidOperationException($"RegisterClassEx fehlgeschlagen: {Marshal.GetLastWin32Error()}");

        var handle = CreateWindowEx(0, className, title, style, x, y, width, height, owner, menu, windowClass.Instance, IntPtr.Zero);
        if (handle != IntPtr.Zero) return handle;

        var error = Marshal.GetLastWin32Error();
        // The class is unregistered again, so a later attempt with the same name can register it.
        UnregisterClass(className, windowClass.Instance);
        throw new InvalidOperationException($"CreateWindowEx fehlgeschlagen: {error}");
    }

    /// <summary>
    /// Every procedure handed to native code passes through here; a message whose handler throws
    /// answers zero.
    /// </summary>
    internal static WindowProcedure Guard(WindowProcedure procedure) => (window, message, wParam, lParam) =>
    {
        try
        {
            return procedure(window, message, wParam, lParam);
        }
        catch (Exception exception)
        {
            // Only the first failure is kept until PumpMessages takes it; later ones are dropped.
            _procedureFailure ??= ExceptionDispatchInfo.Capture(exception);
            return IntPtr.Zero;
        }
    };

    internal static void DestroyNativeWindow(IntPtr handle, string className)
    {
        // The window goes first, because Windows refuses to unregister a class while a window of
        // it exists.
        DestroyWindow(handle);
        UnregisterClass(className, GetModuleHandle(null));
    }

    internal static (int Width, int Height) ClientSize(IntPtr window)
    {
        // A client rectangle starts at 0, 0, so the differences are just Right and Bottom.
        GetClientRect(window, out var rect);
        return (rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// The value is read before the null test, so it holds the default whenever false is returned.
    /// </summary>
    private static bool TryConsume<T>(ref T? pending, out T value) where T : struct
    {
        value = pending.GetValueOrDefault();
        if (pending is null) return false;
        pending = null;
        return true;
    }

    private IntPtr Procedure(IntPtr window, uint message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            // Minimising sends wParam 1 (SIZE_MINIMIZED); every other size change falls to the
            // next case.
            case WmSize when (int)wParam == SizeMinimized:
                // Minimising hides the viewer to the tray; the detached windows, which this
                // window owns, are hidden with it.
                ShowWindow(window, SwHide);
                return IntPtr.Zero;
            case WmSize:
                // The low word is the width and the high word the height; lParam 0x02580320 gives
                // 800 x 600. Restoring from the tray also lands here with the real size.
                _pendingResize = ((int)((long)lParam & 0xFFFF), (int)(((long)lParam >> 16) & 0xFFFF));
                return IntPtr.Zero;
            case WmEraseBackground:
                // Nonzero tells Windows the background is erased, so it paints nothing before the
                // renderer does.
                return 1;
            case WmClose:
                // Closing only hides the viewer to the tray; the program ends through Escape or
                // the tray's Beenden.
                HideToTray();
                return IntPtr.Zero;
            case WmKeyDown:
                // wParam is the virtual key code, and letter keys carry the upper case code with
                // or without Shift.
                OnKey((int)wParam);
                return IntPtr.Zero;
            case WmCommand:
                // The command id is the low word of wParam.
                OnCommand((int)((long)wParam & 0xFFFF));
                return IntPtr.Zero;
            // Without a newer tray version requested, lParam holds the mouse message for the icon.
            case TrayMessage when (uint)lParam == WmLeftButtonUp:
                ShowFromTray();
                return IntPtr.Zero;
            case TrayMessage when (uint)lParam == WmRightButtonUp:
                ShowTrayMenu(window);
                return IntPtr.Zero;
        }
        return DefWindowProc(window, message, wParam, lParam);
    }

    private void OnKey(int key)
    {
        switch (key)
        {
            case VkEscape: _quitRequested = true; break;
            case 'L': RequestMode(MfdViewMode.Left); break;
            case 'R': RequestMode(MfdViewMode.Right); break;
            case 'B': RequestMode(MfdViewMode.Both); break;
        }
    }

    private void OnCommand(int id)
    {
        switch (id)
        {
            // The ids 1 to 3 minus MenuLeft give 0 to 2, the positions of Left, Right and Both; id
            // 2 gives 1, Right.
            case >= MenuLeft and <= MenuBoth: RequestMode((MfdViewMode)(id - MenuLeft)); break;
            // Only the side is recorded; Program decides whether that side is attached or
            // detached.
            case MenuDetachLeft: _pendingDetachToggle = MfdViewMode.Left; break;
            case MenuDetachRight: _pendingDetachToggle = MfdViewMode.Right; break;
            // A cancelled tray menu returns 0, which matches no case here.
            case TrayShow: ShowFromTray(); break;
            case TrayHide: HideToTray(); break;
            case TrayQuit: _quitRequested = true; break;
        }
    }

    private void RequestMode(MfdViewMode mode)
    {
        _pendingMode = mode;
        CheckMode(mode);
    }

    /// <summary>
    /// The radio item is MenuLeft plus the enum value: Both is 2, so item 3 is marked and items 1
    /// and 2 are cleared.
    /// </summary>
    private void CheckMode(MfdViewMode mode) =>
        CheckMenuRadioItem(_mfdMenu, MenuLeft, MenuBoth, MenuLeft + (int)mode, 0);

    /// <summary>
    /// Minimising, not a plain hide, so that the owned detached windows disappear too; the
    /// WM_SIZE that follows hides the window itself.
    /// </summary>
    private void HideToTray()
    {
        // When the viewer is already hidden nothing is done; otherwise the minimise sends the
        // WM_SIZE that hides it.
        if (IsWindowVisible(Handle)) ShowWindow(Handle, SwMinimize);
    }

    private void ShowFromTray()
    {
        // A minimised window is restored so it gets its real size back; a merely hidden one is
        // just shown.
        ShowWindow(Handle, IsIconic(Handle) ? SwRestore : SwShow);
        SetForegroundWindow(Handle);
    }

    private void ShowTrayMenu(IntPtr window)
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, MfString, TrayShow, "Anzeigen");
        AppendMenu(menu, MfString, TrayHide, "Ausblenden");
        AppendMenu(menu, MfString, TrayQuit, "Beenden");
        GetCursorPos(out var cursor);
        // The window must be in the foreground, and get a message afterwards, so that the menu
        // closes when the user clicks elsewhere.
        SetForegroundWindow(window);
        // TpmReturnCommand makes the call return the chosen id instead of posting WM_COMMAND, so
        // OnCommand is called directly below.
        var command = TrackPopupMenu(menu, TpmRightButton | TpmReturnCommand, cursor.X, cursor.Y, 0, window, IntPtr.Zero);
        // Message 0 is WM_NULL, which the procedure leaves to DefWindowProc.
        PostMessage(window, 0, IntPtr.Zero, IntPtr.Zero);
        // The menu can go before the command is handled, as the id is already a plain int.
        DestroyMenu(menu);
        OnCommand(command);
    }

    /// <summary>
    /// Same layout as the Win32 POINT, as GetCursorPos fills it.
    /// </summary>
    internal struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Same layout as the Win32 RECT; Right and Bottom are exclusive.
    /// </summary>
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Laid out as the Win32 MSG, filled by PeekMessage and passed back by reference.
    /// </summary>
    private struct Message
    {
        public IntPtr Window;
        public uint Value;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public Point Cursor;
    }

    /// <summary>
    /// Unicode so that ClassName is marshalled as a wide string for RegisterClassExW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint Size;
        public uint Style;
        public IntPtr Procedure;
        public int ClassExtra;
        public int WindowExtra;
        public IntPtr Instance;
        public IntPtr Icon;
        public IntPtr Cursor;
        public IntPtr Background;
        public IntPtr MenuName;
        public string ClassName;
        public IntPtr SmallIcon;
    }

    /// <summary>
    /// Laid out as NOTIFYICONDATAW; the ByValTStr fields are fixed inline character buffers of the
    /// given lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public IntPtr Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    /// <summary>
    /// SetLastError makes Marshal.GetLastWin32Error report the reason in CreateNativeWindow.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "UnregisterClassW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool UnregisterClass(string className, IntPtr instance);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(uint extendedStyle, string className, string title, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool DestroyWindow(IntPtr window);

    /// <summary>
    /// Internal, because DetachedMfdWindow passes its unhandled messages on through it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", ExactSpelling = true)]
    internal static extern IntPtr DefWindowProc(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW", ExactSpelling = true)]
    private static extern bool PeekMessage(out Message message, IntPtr window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool TranslateMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW", ExactSpelling = true)]
    private static extern IntPtr DispatchMessage(ref Message message);

    [DllImport("user32.dll", EntryPoint = "PostMessageW", ExactSpelling = true)]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowTextW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern bool SetWindowText(IntPtr window, string text);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool GetClientRect(IntPtr window, out Rect rect);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool AdjustWindowRectEx(ref Rect rect, uint style, bool menu, uint extendedStyle);

    /// <summary>
    /// Internal, because DetachedMfdWindow reads the cursor for dragging.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    internal static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr CreateMenu();

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(IntPtr menu, uint flags, IntPtr idOrSubmenu, string text);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint CheckMenuItem(IntPtr menu, int id, uint check);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern bool CheckMenuRadioItem(IntPtr menu, int first, int last, int check, uint flags);

    /// <summary>
    /// With TpmReturnCommand the result is the chosen command id, or 0.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr window, IntPtr rect);

    [DllImport("user32.dll", EntryPoint = "LoadCursorW", ExactSpelling = true)]
    private static extern IntPtr LoadCursor(IntPtr instance, int name);

    [DllImport("user32.dll", EntryPoint = "LoadIconW", ExactSpelling = true)]
    private static extern IntPtr LoadIcon(IntPtr instance, int name);

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr window, string text, string caption, uint type);

    /// <summary>
    /// A null name gives the handle of the executable that started the process.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    /// <summary>
    /// Called only with NimAdd and NimDelete here.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);
}
