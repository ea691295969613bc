namespace BmsMfdD3D9Viewer;

/// <summary>
/// Screen position of a detached MFD window's top-left corner and the side length of its square.
/// </summary>
internal sealed class DetachedMfdPlacement
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Size { get; set; }
}
