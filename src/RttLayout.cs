namespace BmsMfdD3D9Viewer;

/// <summary>
/// A validated view of the RTT texture: the first pixel, the texture's size, its row pitch in
/// bytes, both MFD regions and the export rate that Falcon reports.
/// </summary>
internal readonly record struct RttLayout(nint PixelBase, int Width, int Height, int Pitch, RttRegion LeftMfd, RttRegion RightMfd, int ExportFps);
