/*
 * Pairs one detached native window with its own renderer that draws into that window's handle. The
 * constructor builds the window first and sizes the renderer from its client area. Every draw call
 * first hands any pending window resize to the renderer and then draws only while the window is
 * open. The window's size overlay text takes precedence over any other overlay or status text.
 */
namespace BmsMfdD3D9Viewer;

/// <summary>
/// Besitzt genau ein natives Fenster und einen eigenen GDI-Renderer.
/// </summary>
internal sealed class DetachedMfdView : IDisposable
{
    private readonly DetachedMfdWindow _window;
    private readonly MfdRenderer _renderer;

    public DetachedMfdView(MfdViewMode side, IntPtr owner, DetachedMfdPlacement? placement, Action<DetachedMfdPlacement> placementChanged)
    {
        _window = new DetachedMfdWindow(side, owner, placement, placementChanged);
        // The object is never returned if the renderer throws, so the window created just above is
        // disposed before the exception is rethrown.
        try
        {
            _renderer = new MfdRenderer(_window.Handle, _window.ClientWidth, _window.ClientHeight);
        }
        catch
        {
            _window.Dispose();
            throw;
        }
    }

    public MfdViewMode Side => _window.Side;
    public bool IsClosed => _window.IsClosed;

    public bool Present(RttLayout layout)
    {
        // The resize is applied before drawing so that the renderer's back buffer already matches
        // the current client size for this frame.
        ApplyPendingResize();
        return !IsClosed && _renderer.Present(layout, Side, _window.ActiveSizeOverlay);
    }

    public void PresentBlack(string status)
    {
        ApplyPendingResize();
        if (IsClosed) return;
        _renderer.PresentBlack(_window.ActiveSizeOverlay ?? status);
        _window.SetTitle($"{ViewerIdentity.WindowTitlePrefix} - {SideName} - {status}");
    }

    public void SetLiveTitle(int exportFps) => _window.SetTitle($"{ViewerIdentity.WindowTitlePrefix} - {SideName} - LIVE RTT {exportFps}");

    private string SideName => Side == MfdViewMode.Left ? "LINKS" : "RECHTS";

    private void ApplyPendingResize()
    {
        if (_window.TryConsumeResize(out int width, out int height))
            _renderer.Resize(width, height);
    }

    public void Dispose()
    {
        // The renderer is released before the window whose handle it draws into.
        _renderer.Dispose();
        _window.Dispose();
    }
}
