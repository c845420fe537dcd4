using Nortalix.Guide;
using Nortalix.Guide.Windows;
using Nortalix.Pricing;

/// <summary>The Windows entry point: runs the shared guide CLI with the Nortalix guide's host.</summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms and WebView2 need a single-threaded apartment on the UI thread, which
    /// top-level statements can't ask for. The guide's exit code becomes the program's. It is
    /// non-zero when the page could not be hosted or a self-test never saw it ready.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) => GuideProgram.Run(args, new Guide
    {
        Name = "Nortalix Digital Pricing",
        ShortName = "Nortalix Pricing",
        DataFolder = "Nortalix Pricing",
        HostName = "pricing.example",
        CreateHost = (folder, key) => new Host(folder, key),
    });
}
