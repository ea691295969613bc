/*
 * Checks how Program reads its command line, with each assertion a small worked case: which
 * argument picks the start mode, which strings count as a request for help, and which MFDs remain
 * in the main window once sides are detached into their own windows.
 */
namespace BmsMfdD3D9Viewer.Tests;

/// <summary>
/// Jobs 1, 2 and 6: the help arguments, the start mode and which MFDs stay in the main window.
/// </summary>
public sealed class ProgramArgumentTests
{
    [Fact]
    public void ParseViewModeTakesTheFirstRecognisedArgument()
    {
        Assert.Equal(MfdViewMode.Both, Program.ParseViewMode([]));
        // Surrounding spaces and upper case are tolerated here, and the German word maps to Left.
        Assert.Equal(MfdViewMode.Left, Program.ParseViewMode(["  LINKS "]));
        // Unrecognised arguments are skipped, and the first recognised one, "/right", wins over
        // the later "--left".
        Assert.Equal(MfdViewMode.Right, Program.ParseViewMode(["unbekannt", "/right", "--left"]));
        // "beide" is itself recognised as Both, so the search stops before "rechts".
        Assert.Equal(MfdViewMode.Both, Program.ParseViewMode(["beide", "rechts"]));
    }

    [Fact]
    public void HelpArgumentsMatchExactly()
    {
        Assert.True(Program.HasHelpArgument(["--left", "/?"]));
        // Unlike the view mode, help arguments are neither trimmed nor case-folded.
        Assert.False(Program.HasHelpArgument(["--HELP"]));
        Assert.False(Program.HasHelpArgument([" -h"]));
    }

    [Fact]
    public void DetachedSidesLeaveTheMainWindow()
    {
        Assert.Equal(MfdViewMode.Both, Program.EffectiveMainViewMode(MfdViewMode.Both, false, false));
        Assert.Equal(MfdViewMode.Right, Program.EffectiveMainViewMode(MfdViewMode.Both, true, false));
        Assert.Equal(MfdViewMode.Left, Program.EffectiveMainViewMode(MfdViewMode.Both, false, true));
        // Detaching a side removes it from the mode; with both detached nothing is left.
        Assert.Equal(MfdViewMode.None, Program.EffectiveMainViewMode(MfdViewMode.Both, true, true));
        // Detaching the only shown side gives None, while detaching a side that was not shown
        // changes nothing.
        Assert.Equal(MfdViewMode.None, Program.EffectiveMainViewMode(MfdViewMode.Left, true, false));
        Assert.Equal(MfdViewMode.Right, Program.EffectiveMainViewMode(MfdViewMode.Right, true, false));
    }
}
