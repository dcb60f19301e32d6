/// <summary>
/// Sets WinForms visual styles, the GDI+ text rendering default and system-aware DPI scaling, which
/// must happen before any window is created.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
