namespace Nortalix.Guide.Windows;

/// <summary>What the framework needs to know to open one guide's window.</summary>
internal sealed class Guide
{
    /// <summary>The window's title, and the name in its error messages.</summary>
    public required string Name { get; init; }

    public required string ShortName { get; init; }

    /// <summary>The folder under <c>%APPDATA%\Nortalix\</c> that holds the licence and the window's placement.</summary>
    public required string DataFolder { get; init; }

    /// <summary>The host name the page is served under.</summary>
    public required string HostName { get; init; }

    public string StartPage { get; init; } = "index.html";

    /// <summary>Prints on letter paper turned sideways.</summary>
    public bool Landscape { get; init; }

    /// <summary>The guide's licence bridge over its data folder and its bundled public key.</summary>
    public required Func<string, string, Nortalix.Pricing.IGuideHost> CreateHost { get; init; }
}

/// <summary>What every guide's desktop program does the same way: the arguments, the licence
/// folder, the splash and the window.</summary>
internal static class GuideProgram
{
    /// <summary>Opens the guide's window and runs it until it is closed.</summary>
    public static int Run(string[] args, Guide guide)
    {
        ApplicationConfiguration.Initialize();

        // The arguments are --selftest, a findings file, and an optional licence folder. Any other
        // arguments open the guide normally, apart from a lone --splash.
        bool selfTest = args.Length is 2 or 3 && args[0] == "--selftest";
        string? selfTestFile = selfTest ? args[1] : null;
        string licenseFolder = selfTest && args.Length == 3
            ? args[2]
            : Path.Combine(
                  Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                  "Nortalix",
                  guide.DataFolder);
        using MainForm form = new(guide, selfTestFile, licenseFolder);
        // The form is built before the splash-only case, because the splash needs GuideYear, which
        // comes from the licence host.
        if (args is ["--splash"])
        {
            // The splash alone, until it is clicked.
            using SplashForm splash = new(guide, form.GuideYear);
            splash.Click += (_, _) => splash.Close();
            Application.Run(splash);
            return 0;
        }

        // In a self-test no splash is set. The window is never minimised, and Reveal does nothing.
        if (!selfTest)
        {
            // The splash is up straight away, so the window never opens onto a blank screen
            // while Edge is started and the page rendered and scaled.
            form.ShowSplash(new SplashForm(guide, form.GuideYear));
        }
        Application.Run(form);
        // MainForm sets this on failure. It is otherwise 0.
        return form.ExitCode;
    }
}
