namespace BmsMfdD3D9Viewer;

/// <summary>
/// Version- and target-specific identity. Only contains identifiers, texts and versions;
/// no configuration, memory offsets or renderer logic.
/// </summary>
internal static class ViewerIdentity
{
    public const string Version = "1.4.0";
    public const string GraphicsApi = "GDI";
    public const string ApplicationId = "BmsMfdGdiViewer";
    public const string LayoutEnvironmentVariable = "RENRIZA_MFD_GDI_LAYOUT_PATH";
    public const string ErrorLogEnvironmentVariable = "RENRIZA_MFD_GDI_ERROR_PATH";
    public const string ProductName = "BMS Live Monitor - MFD GDI Viewer";
    public const string BrandText = "BMS Live Monitor - MFD GDI Viewer 2026 by RenriZa";
    public const string WindowTitlePrefix = "BMS MFD GDI";
}
