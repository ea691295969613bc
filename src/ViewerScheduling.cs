using System.Runtime.InteropServices;

namespace BmsMfdD3D9Viewer;

/// <summary>
/// Holds the system timer resolution at 1 ms for the viewer's run, so that Thread.Sleep in
/// Program.WaitUntil can pace frames at the export rate. Dispose gives the resolution back.
/// </summary>
internal sealed class ViewerScheduling : IDisposable
{
    private const uint PeriodMilliseconds = 1;

    public ViewerScheduling() => timeBeginPeriod(PeriodMilliseconds);

    public void Dispose() => timeEndPeriod(PeriodMilliseconds);

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll", ExactSpelling = true)]
    private static extern uint timeEndPeriod(uint period);
}
