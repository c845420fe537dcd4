internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // This must come before the first window is made, or it throws.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor DPI awareness (PerMonitorV2) is set in App.config, where net48 reads it.
    }
}
