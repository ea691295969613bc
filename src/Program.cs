/*
 * Runs a viewer that pumps window messages, reads a layout from a reader and shows it in a main
 * renderer plus up to two detached views, paced to the layout's export rate. Main builds the
 * window, reader and renderer, reopens detached views that have stored placements, and then loops
 * until message pumping stops. Each pass releases closed detached views, applies pending mode,
 * detach and resize requests, and works out which mode the main window should show. When a layout
 * is available it presents paced frames and puts once-per-second timing averages in the title;
 * otherwise it shows black frames at most every 100 ms. Any exception is written to an optional
 * error log file and shown, and Main then returns 1.
 */
using System.Diagnostics;

namespace BmsMfdD3D9Viewer;

internal static class Program
{
    private const string HelpText = $"{ViewerIdentity.ProductName} {ViewerIdentity.Version}\n2026 by RenriZa\n\nEigenständiger Viewer für Falcon BMS 4.38.\n\nMFD-Auswahl: Menü MFD oder Tasten L, R und B\nLoslösen: Menü Fenster\nLosgelöstes MFD bewegen: anklicken, festhalten und ziehen\nLosgelöstes MFD skalieren: Strg + Mausrad, je Raster genau 1 px\nZurückholen: Esc oder Rechtsklick\nPosition und Größe bleiben bis zum Zurückholen gespeichert.\nSystemtray: Minimieren oder X blendet den Viewer aus; Tray-Klick stellt ihn wieder her.\nTray-Rechtsklick: Anzeigen, Ausblenden oder Beenden.\nHauptfenster skalieren: Fensterrand ziehen\nBeenden: Escape\n\nStartparameter:\n  --left   Linkes MFD\n  --right  Rechtes MFD\n  --both   Beide MFDs";

    [STAThread]
    private static int Main(string[] arguments)
    {
        try
        {
            // The help check runs before any window, reader or renderer is created, so asking for
            // help only shows the text and exits with 0.
            if (HasHelpArgument(arguments))
            {
                NativeWindow.ShowInformation(HelpText);
                return 0;
            }

            var selectedMode = ParseViewMode(arguments);
            using var timing = new ViewerScheduling();
            // Both opens a 900 by 450 window, and a single side opens 600 by 600.
            var height = selectedMode == MfdViewMode.Both ? 450 : 600;
            var width = selectedMode == MfdViewMode.Both ? 900 : 600;
            using var window = new NativeWindow($"{ViewerIdentity.WindowTitlePrefix} VIEWER", width, height, selectedMode);
            using var reader = new FalconRttReader();
            // The renderer is sized from the window's client area, not from the outer width and
            // height passed above.
            using var renderer = new MfdRenderer(window.Handle, window.ClientWidth, window.ClientHeight);
            DetachedMfdView? leftDetached = null;
            DetachedMfdView? rightDetached = null;
            // Placements stored by an earlier run reopen their detached views before the first
            // frame.
            RestoreStoredDetached(window, ref leftDetached, ref rightDetached);

            var lastStatistics = Stopwatch.GetTimestamp();
            var frames = 0;
            var presentTicks = 0L;
            var uploadTicks = 0L;
            var blitTicks = 0L;
            var showTicks = 0L;
            // nextPresentTicks limits how often black frames are drawn, and nextWait holds the
            // earliest timestamp for the next paced frame, with 0 meaning no frame is pending.
            var nextPresentTicks = 0L;
            var nextWait = 0L;

            try
            {
                while (window.PumpMessages())
                {
                    // Closed views are released first, so the mode worked out below already treats
                    // them as attached again.
                    ReleaseClosedDetached(ref leftDetached, window);
                    ReleaseClosedDetached(ref rightDetached, window);

                    if (window.TryConsumeViewMode(out var nextMode)) selectedMode = nextMode;
                    if (window.TryConsumeDetachToggle(out var detachTarget)) ToggleDetached(detachTarget, window, ref leftDetached, ref rightDetached);
                    if (window.TryConsumeResize(out var newWidth, out var newHeight)) renderer.Resize(newWidth, newHeight);

                    var mode = EffectiveMainViewMode(selectedMode, leftDetached is not null, rightDetached is not null);
                    var now = Stopwatch.GetTimestamp();
                    if (reader.TryGetLayout(out var layout))
                    {
                        // The frame period is in Stopwatch ticks: a frequency of 10,000,000 and
                        // ExportFps 60 gives 166,666 ticks, and Math.Max keeps it at least 1.
                        var period = Math.Max(1, Stopwatch.Frequency / layout.ExportFps);
                        // The wait is followed by continue rather than a present, so messages and
                        // pending requests are handled again before the frame is drawn.
                        if (nextWait != 0 && now < nextWait)
                        {
                            WaitUntil(nextWait);
                            continue;
                        }

                        var beforePresent = Stopwatch.GetTimestamp();
                        // The || chain short-circuits, so detached views are skipped once an
                        // earlier Present fails; a failure counts no frame and leaves nextWait
                        // unchanged, so the next pass retries after 50 ms.
                        if (!renderer.Present(layout, mode, null) || (leftDetached is not null && !leftDetached.Present(layout)) || (rightDetached is not null && !rightDetached.Present(layout)))
                        {
                            window.SetTitle($"{ViewerIdentity.WindowTitlePrefix} VIEWER - {ModeName(mode)} - RTT-Format nicht kompatibel");
                            Thread.Sleep(50);
                            continue;
                        }

                        presentTicks += Stopwatch.GetTimestamp() - beforePresent;
                        uploadTicks += renderer.LastUploadTicks;
                        blitTicks += renderer.LastBlitTicks;
                        showTicks += renderer.LastPresentTicks;
                        // The next slot is measured from this pass's start timestamp, so time
                        // spent presenting does not lengthen the period.
                        nextWait = now + period;
                        ++frames;

                        // Averages cover the frames since the last update: 60 frames over 1.02 s
                        // gives FPS 58.8, and all counters then reset.
                        var elapsed = (double)(now - lastStatistics) / Stopwatch.Frequency;
                        if (elapsed >= 1.0)
                        {
                            var frameRate = frames / elapsed;
                            var totalMs = AverageMilliseconds(presentTicks, frames);
                            var uploadMs = AverageMilliseconds(uploadTicks, frames);
                            var blitMs = AverageMilliseconds(blitTicks, frames);
                            var showMs = AverageMilliseconds(showTicks, frames);
                            window.SetTitle($"{ViewerIdentity.WindowTitlePrefix} - {ModeName(mode)} - RTT {layout.ExportFps} - FPS {frameRate:F1} - TOTAL {totalMs:F2} ms - UP {uploadMs:F2} - BLIT {blitMs:F2} - SHOW {showMs:F2}");
                            leftDetached?.SetLiveTitle(layout.ExportFps);
                            rightDetached?.SetLiveTitle(layout.ExportFps);
                            frames = 0;
                            presentTicks = uploadTicks = blitTicks = showTicks = 0L;
                            lastStatistics = now;
                        }
                    }
                    else
                    {
                        // Clearing nextWait lets the first frame after the layout returns be drawn
                        // at once.
                        nextWait = 0L;
                        // The loop polls every 5 ms but redraws black only once per Frequency / 10
                        // ticks, which is 100 ms.
                        if (now >= nextPresentTicks)
                        {
                            renderer.PresentBlack(null);
                            leftDetached?.PresentBlack(reader.Status);
                            rightDetached?.PresentBlack(reader.Status);
                            window.SetTitle($"{ViewerIdentity.WindowTitlePrefix} VIEWER - {ModeName(mode)} - {reader.Status}");
                            nextPresentTicks = now + Stopwatch.Frequency / 10;
                        }
                        Thread.Sleep(5);
                    }
                }
            }
            finally
            {
                // Detached views are disposed here, inside the scope, so they go before the
                // renderer, reader, window and scheduling object, which the using declarations
                // dispose in reverse order.
                leftDetached?.Dispose();
                rightDetached?.Dispose();
            }
            return 0;
        }
        catch (Exception exception)
        {
            // A failed log write is swallowed so the error dialog is still shown.
            var errorLogPath = Environment.GetEnvironmentVariable(ViewerIdentity.ErrorLogEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(errorLogPath))
                try { File.WriteAllText(errorLogPath, exception.ToString()); } catch { }
            NativeWindow.ShowError(exception.ToString());
            return 1;
        }
    }

    // Elapsed ticks -> average milliseconds per frame.
    private static double AverageMilliseconds(long ticks, int frames) =>
        frames == 0 ? 0 : ticks * 1000.0 / Stopwatch.Frequency / frames;

    /// <summary>
    /// Detaching creates a view at its stored placement. Reattaching clears the stored placement
    /// before disposing, so the next detach starts with no placement. Sides other than Left and
    /// Right are ignored.
    /// </summary>
    private static void ToggleDetached(MfdViewMode side, NativeWindow window, ref DetachedMfdView? leftDetached, ref DetachedMfdView? rightDetached)
    {
        if (side == MfdViewMode.Left)
        {
            if (leftDetached is null)
                leftDetached = CreateDetached(MfdViewMode.Left, window);
            else
            {
                WindowLayoutStore.Clear(MfdViewMode.Left);
                leftDetached.Dispose();
                leftDetached = null;
            }

            window.SetDetachedState(MfdViewMode.Left, leftDetached is not null);
            return;
        }

        if (side == MfdViewMode.Right)
        {
            if (rightDetached is null)
                rightDetached = CreateDetached(MfdViewMode.Right, window);
            else
            {
                WindowLayoutStore.Clear(MfdViewMode.Right);
                rightDetached.Dispose();
                rightDetached = null;
            }

            window.SetDetachedState(MfdViewMode.Right, rightDetached is not null);
        }
    }

    /// <summary>
    /// A view the user has closed is handled like a reattach: its placement is cleared, it is
    /// disposed, and the main window is told the side is attached again.
    /// </summary>
    private static void ReleaseClosedDetached(ref DetachedMfdView? detached, NativeWindow window)
    {
        if (detached is null || !detached.IsClosed) return;
        var side = detached.Side;
        WindowLayoutStore.Clear(side);
        detached.Dispose();
        detached = null;
        window.SetDetachedState(side, false);
    }

    /// <summary>
    /// A side is restored only when Load returns a placement, so a missing file or a size of 0 or
    /// less leaves it attached.
    /// </summary>
    private static void RestoreStoredDetached(NativeWindow window, ref DetachedMfdView? leftDetached, ref DetachedMfdView? rightDetached)
    {
        if (WindowLayoutStore.Load(MfdViewMode.Left) is not null)
        {
            leftDetached = CreateDetached(MfdViewMode.Left, window);
            window.SetDetachedState(MfdViewMode.Left, true);
        }

        if (WindowLayoutStore.Load(MfdViewMode.Right) is not null)
        {
            rightDetached = CreateDetached(MfdViewMode.Right, window);
            window.SetDetachedState(MfdViewMode.Right, true);
        }
    }

    /// <summary>
    /// The placement may be null, and the callback saves each value the view reports under this
    /// side.
    /// </summary>
    private static DetachedMfdView CreateDetached(MfdViewMode side, NativeWindow window)
    {
        var placement = WindowLayoutStore.Load(side);
        return new DetachedMfdView(side, window.Handle, placement, value => WindowLayoutStore.Save(side, value));
    }

    /// <summary>
    /// Detached sides are removed from the selected mode: Both with left detached gives Right, Left
    /// with left detached gives None, and any other value passes through unchanged.
    /// </summary>
    internal static MfdViewMode EffectiveMainViewMode(MfdViewMode selected, bool leftDetached, bool rightDetached) =>
        selected switch
        {
            MfdViewMode.Left => leftDetached ? MfdViewMode.None : MfdViewMode.Left,
            MfdViewMode.Right => rightDetached ? MfdViewMode.None : MfdViewMode.Right,
            MfdViewMode.Both when leftDetached && rightDetached => MfdViewMode.None,
            MfdViewMode.Both when leftDetached => MfdViewMode.Right,
            MfdViewMode.Both when rightDetached => MfdViewMode.Left,
            _ => selected
        };

    /// <summary>
    /// Arguments are trimmed and lower-cased, and the first recognised spelling wins, so "--right
    /// --left" gives Right; unknown arguments are skipped, and Both is the default.
    /// </summary>
    internal static MfdViewMode ParseViewMode(IEnumerable<string> arguments)
    {
        foreach (var argument in arguments)
            switch (argument.Trim().ToLowerInvariant())
            {
                case "--left":
                case "/left":
                case "links":
                    return MfdViewMode.Left;
                case "/right":
                case "rechts":
                case "--right":
                    return MfdViewMode.Right;
                case "--both":
                case "/both":
                case "beide":
                    return MfdViewMode.Both;
            }
        return MfdViewMode.Both;
    }


    /// <summary>
    /// Unlike mode parsing, help matching is exact and case-sensitive, with no trimming.
    /// </summary>
    internal static bool HasHelpArgument(IEnumerable<string> arguments) =>
        arguments.Any(argument => argument is "--help" or "-h" or "/?");

    /// <summary>
    /// The default branch covers Both and any other value.
    /// </summary>
    private static string ModeName(MfdViewMode mode) =>
        mode switch
        {
            MfdViewMode.None => "MFDs LOSGELOEST",
            MfdViewMode.Left => "LINKS",
            MfdViewMode.Right => "RECHTS",
            _ => "BEIDE"
        };

    /// <summary>
    /// While more than 2 ms remain it sleeps with about 1 ms to spare, then spins until the target:
    /// with 5.6 ms left it sleeps 4 ms and checks again.
    /// </summary>
    private static void WaitUntil(long target)
    {
        while (true)
        {
            var ticks = target - Stopwatch.GetTimestamp();
            if (ticks <= 0) return;

            var milliseconds = ticks * 1000.0 / Stopwatch.Frequency;
            if (milliseconds > 2.0) Thread.Sleep(Math.Max(1, (int)(milliseconds - 1.0)));
            else Thread.SpinWait(64);
        }
    }
}
