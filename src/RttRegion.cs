namespace BmsMfdD3D9Viewer;

/// <summary>
/// One MFD's area in the RTT texture, in pixels. Right and Bottom are exclusive.
/// </summary>
internal readonly record struct RttRegion(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
}
