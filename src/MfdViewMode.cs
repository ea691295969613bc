namespace BmsMfdD3D9Viewer;

/// <summary>
/// Which MFDs a window shows. None: the main window shows no MFD because every shown side is
/// detached. Off: MfdRenderer.Present draws black.
/// </summary>
internal enum MfdViewMode
{
    Left,
    Right,
    Both,
    None,
    Off
}
