/// <summary>
/// Sets process-wide Windows Forms defaults: visual styles, GDI text rendering and per-monitor DPI
/// awareness, before any window opens.
/// </summary>
internal static class ApplicationConfiguration {
    public static void Initialize() {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
    }
}
