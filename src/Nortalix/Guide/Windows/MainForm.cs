using System.Text.Json;
using Nortalix.Pricing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Nortalix.Guide.Windows;

/// <summary>The window the guide page runs in: the page served under the guide's host name
/// out of the embedded resources, and the bridge wired up.</summary>
internal sealed partial class MainForm : Form
{
    private readonly Guide guide;
    private readonly WebView2 webView;
    private readonly IGuideHost host;
    private string HostName => guide.HostName;
    private string Origin => $"https://{guide.HostName}";

    /// <summary>Non-zero if the page could not be hosted.</summary>
    public int ExitCode { get; private set; }

    /// <summary>The guide's model year, for the splash.</summary>
    public int GuideYear { get; }

    /// <summary>When set, the file the self-test writes its findings to. Used by
    /// <c>--selftest</c> so the page is exercised for real.</summary>
    private readonly string? selfTestFile;

    private CoreWebView2Environment? environment;

    /// <summary>The splash covering the window until the page's layout reports <c>ready</c>.</summary>
    private SplashForm? splash;

    /// <summary>The file the window's position is recorded in, beside the licence.</summary>
    private readonly string placementFile;

    /// <summary>Whether the window opens filling the screen, as it was left.</summary>
    private readonly bool openMaximized;

    /// <summary>Whether the window is filling the screen right now. Recorded while it is, because
    /// once it has been made to fill the screen the previous size is gone.</summary>
    private bool openMaximizedNow;

    public MainForm(Guide guide, string? selfTestFile, string licenseFolder)
    {
        this.guide = guide;
        this.selfTestFile = selfTestFile;
        string publicKeyPem;
        // Resource throws if the key is not embedded, and that escapes the constructor before any
        // message box can be shown.
        using (System.IO.StreamReader key = new(Resource("public-key.pem")))
        {
            publicKeyPem = key.ReadToEnd();
        }
        host = guide.CreateHost(licenseFolder, publicKeyPem);
        // This is read once, here. The splash is given this value, not a later one.
        GuideYear = host.GuideYear;

        Text = guide.Name;
        Icon = AppIcon;
        // The size and place are what the user left the window at.
        StartPosition = FormStartPosition.Manual;
        // The minimum is 720×480 at 96 DPI, scaled to the screen. For example, at 144 DPI it is
        // 1080×720.
        MinimumSize = new Size((int)(720 * ScreenDpi / 96f), (int)(480 * ScreenDpi / 96f));
        placementFile = Path.Combine(licenseFolder, "window.json");
        WindowPlacement? remembered = WindowPlacement.Load(placementFile);
        // Remembered bounds are used exactly as saved.
        Bounds = remembered?.Bounds ?? StartBounds(ScreenDpi / 96f);
        openMaximized = remembered?.Maximized ?? false;
        // Filling the screen is part of the window, not instead of it: the size is
        // kept, and un-maximising goes back to it rather than to a default one.
        if (openMaximized && selfTestFile == null)
        {
            WindowState = FormWindowState.Maximized;
        }
        // Nothing is saved while the splash is up (see SavePlacement), so closing before the
        // reveal keeps the previous file.
        FormClosing += (_, _) => SavePlacement();

        webView = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(webView);

        Load += async (_, _) =>
        {
            try
            {
                // Any failure other than the runtime ones caught in StartAsync lands here, with
                // the full exception.
                await StartAsync();
            }
            catch (Exception ex)
            {
                Fail(guide.Name + " could not start.\n\n" + ex);
            }
        };
    }

    /// <summary>Shows the splash and closes it once the page has laid itself out. A fixed timer
    /// closes it then as well, so a page that never reports will not leave the window hidden.</summary>
    public void ShowSplash(SplashForm splashForm)
    {
        splash = splashForm;
        // Minimised until Reveal, which puts it back to maximised or normal as it was left.
        WindowState = FormWindowState.Minimized;
        splash.Show();
        splash.Update();
        System.Windows.Forms.Timer fallback = new() { Interval = 12000 };
        // The timer disposes itself, so it fires once. If the page reported ready first, the
        // splash is already null and Reveal returns.
        fallback.Tick += (_, _) => { fallback.Dispose(); Reveal(); };
        fallback.Start();
    }

    /// <summary>Brings the window up once, no sooner than the splash has been up for its minimum.</summary>
    private void Reveal(bool now = false)
    {
        if (splash == null)
        {
            return;
        }
        // RemainingMs is above zero here, as a Timer interval must be. The wait ends in a fresh
        // check rather than an unconditional reveal.
        if (!now && splash.RemainingMs > 0)
        {
            System.Windows.Forms.Timer wait = new() { Interval = splash.RemainingMs };
            wait.Tick += (_, _) => { wait.Dispose(); Reveal(); };
            wait.Start();
            return;
        }
        SplashForm shown = splash;
        // This is cleared before anything else, so a second caller (ready, the fallback, a failed
        // navigation) finds nothing to do.
        splash = null;
        // If the user already restored the window, their state is kept.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = openMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
        }
        Activate();
        shown.Finish();
    }

    /// <summary>Records where the window is, beside the licence, so the next run opens there.
    /// The size kept is the one it is at rather than the one it fills the screen at.</summary>
    private void SavePlacement()
    {
        // While the splash is up the window was minimised by this code, so its state says nothing
        // about the user's choice.
        if (splash != null)
        {
            return;
        }
        // When minimised, the state from before minimising is used, as kept by OnResize.
        bool maximized = WindowState == FormWindowState.Maximized
            || (WindowState == FormWindowState.Minimized && openMaximizedNow);
        // RestoreBounds gives the normal size when maximised or minimised, so un-maximising next
        // run returns to it.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height, maximized).Save(placementFile);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Minimising is skipped so the state before it survives.
        if (WindowState != FormWindowState.Minimized)
        {
            openMaximizedNow = WindowState == FormWindowState.Maximized;
        }
    }

    /// <summary>The window the user is shown the first time the program runs: nine tenths of the
    /// screen the cursor is on, within fixed limits, and centred on it.</summary>
    private static Rectangle StartBounds(float scale)
    {
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        int height = (int)(area.Height * 0.9);
        // For example, a 1920×1040 working area at scale 1 gives 1728 clamped to 1600 wide, and
        // 936 high. That is placed at left 160, top 52.
        int width = Math.Min(Math.Max((int)(area.Width * 0.9), (int)(1300 * scale)), (int)(1600 * scale));
        // The clamp's lower limit can exceed a small screen. For example, 1280 wide clamps to 1300
        // and is cut back to 1280.
        width = Math.Min(width, area.Width);
        height = Math.Min(height, (int)(1100 * scale));
        return new Rectangle(
            area.Left + (area.Width - width) / 2,
            area.Top + (area.Height - height) / 2,
            width,
            height);
    }

    private static Stream Resource(string name) =>
        System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
        ?? throw new InvalidOperationException($"Missing embedded resource {name}.");

    internal static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;

    /// <summary>The screen's DPI, read once. Mono's Windows Forms has no Control.DeviceDpi.</summary>
    internal static readonly int ScreenDpi = ReadScreenDpi();

    private static int ReadScreenDpi()
    {
        using Graphics screen = Graphics.FromHwnd(IntPtr.Zero);
        return (int)screen.DpiX;
    }

    /// <summary>
    /// Only these extensions are served; any other gets a 404 even when embedded. Lookup ignores
    /// case.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".svg"] = "image/svg+xml",
        [".ico"] = "image/x-icon",
        [".woff2"] = "font/woff2",
    };

    /// <summary>Every page the guide is made of, keyed by its URL path, from the resources
    /// embedded as <c>ui/name.ext</c>.</summary>
    private static readonly Dictionary<string, string> PageResources =
        (from name in System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames()
         where name.StartsWith("ui/", StringComparison.Ordinal)
         select name).ToDictionary(n => n[3..].Replace('\\', '/'), n => n, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The browser data sits under LocalApplicationData, apart from the roaming licence folder.
    /// </summary>
    private async Task StartAsync()
    {
        // WebView2 keeps its cache and cookies in a folder of each guide's own.
        string data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nortalix",
            guide.DataFolder,
            "WebView2");
        try
        {
            environment = await CoreWebView2Environment.CreateAsync(userDataFolder: data);
            await webView.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or UnauthorizedAccessException or IOException)
        {
            // Only these three exceptions get the runtime message; others reach the Load handler.
            Fail(guide.Name + " needs the Microsoft Edge WebView2 Runtime, which could not be started.\n\n" + ex.Message);
            return;
        }

        CoreWebView2 core = webView.CoreWebView2;
        CoreWebView2Settings settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        // With accelerator keys off, keys such as Ctrl+P and F5 no longer reach the browser.
        // Printing goes through the page's print message instead.
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.AreDevToolsEnabled = false;

        // Every request to the guide's origin is answered by ServePage, never from the network.
        core.AddWebResourceRequestedFilter($"{Origin}/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => e.Response = ServePage(e.Request.Uri);

        // Only the page we serve ever gets to run, and its only way out is to the host.
        core.NavigationStarting += (_, e) => e.Cancel = !IsOurs(e.Uri);
        core.FrameNavigationStarting += (_, e) => e.Cancel = !IsOurs(e.Uri);
        // Marked handled with no window given, so pop-ups are dropped.
        core.NewWindowRequested += (_, e) => { e.Handled = true; };
        core.WebMessageReceived += async (_, e) =>
        {
            // Messages from any other origin get no reply.
            if (!IsOurs(e.Source))
            {
                return;
            }
            string request = e.WebMessageAsJson;
            string? method = MethodOf(request, out string id);
            // "ready" gets no reply. Anything not "ready" or "print", including a message that
            // does not parse (method null), goes to the host as raw JSON.
            if (method == "ready")
            {
                Reveal();
            }
            else if (method == "print")
            {
                // The reply carries the request's id, so the page can match it however long the
                // dialogs stay open.
                core.PostWebMessageAsJson(await PrintAsync(id));
            }
            else
            {
                core.PostWebMessageAsJson(host.Handle(request));
            }
        };
        // Defines window.nortalixHost before any page script runs, so the host is never
        // mistaken for a browser.
        using (System.IO.StreamReader bridge = new(Resource("HostBridge.js")))
        {
            // This is registered before Navigate, so the first document already has it.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(await bridge.ReadToEndAsync());
        }

        // A page that fails to load will not report ready, so show it rather than leaving
        // a blank grey rectangle on screen.
        core.NavigationCompleted += (_, e) => { if (!e.IsSuccess) Reveal(); };
        if (selfTestFile != null)
        {
            core.NavigationCompleted += async (_, e) => await SelfTestAsync(e.IsSuccess);
        }
        // Navigation comes last, so every handler is in place before the first request.
        core.Navigate($"{Origin}/{guide.StartPage}");
    }

    /// <summary>Reads the request's <c>id</c> and <c>method</c> out of it, so a malformed
    /// message from the page can never be a crash: it is simply ignored.</summary>
    private static string? MethodOf(string requestJson, out string id)
    {
        // This is raw JSON, so a request without an id is answered with "id":null.
        id = "null";
        try
        {
            using JsonDocument json = JsonDocument.Parse(requestJson);
            if (json.RootElement.TryGetProperty("id", out JsonElement idElement))
            {
                // Raw text is kept so a number or string id goes back exactly as sent, e.g. 7 or
                // "a1".
                id = idElement.GetRawText();
            }
            return json.RootElement.TryGetProperty("method", out JsonElement method)
                ? method.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Serves the page and everything it loads out of the embedded resources, so the
    /// guide does not need a folder on the computer at all.</summary>
    private CoreWebView2WebResourceResponse ServePage(string uri)
    {
        CoreWebView2Environment environment = webView.CoreWebView2.Environment;
        // Uri lower-cases the host, so HostName has to be lower case to match here or in IsOurs.
        if (Uri.TryCreate(uri, UriKind.Absolute, out Uri? address) && address.Host == HostName)
        {
            // Escapes are decoded and the leading slash dropped. Keys are resource names less
            // "ui/", compared ignoring case, so "/INDEX.html" finds "ui/index.html".
            string path = Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/');
            if (path.Length == 0)
            {
                path = "index.html";
            }
            if (ContentTypes.TryGetValue(Path.GetExtension(path), out string? type))
            {
                if (PageResources.TryGetValue(path, out string? resource))
                {
                    Stream? stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                    if (stream != null)
                    {
                        // With no-store, the browser cache never answers for the embedded files.
                        return environment.CreateWebResourceResponse(
                            stream, 200, "OK", $"Content-Type: {type}\r\nCache-Control: no-store");
                    }
                }
            }
        }
        // This covers a foreign host, an unlisted extension and a missing resource alike.
        return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
    }

    /// <summary>The settings the page is printed with: letter paper, half-inch margins, no
    /// header or footer, with the background kept so the colour the page is printed on survives.</summary>
    private CoreWebView2PrintSettings PagePrintSettings()
    {
        CoreWebView2PrintSettings settings = webView.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintHeaderAndFooter = false;
        settings.ShouldPrintBackgrounds = true;
        settings.Orientation = guide.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
        settings.PageWidth = guide.Landscape ? 11.0 : 8.5;
        settings.PageHeight = guide.Landscape ? 8.5 : 11.0;
        // In inches. Portrait letter leaves 7.5 × 10 to print on.
        settings.MarginLeft = settings.MarginRight = settings.MarginBottom = settings.MarginTop = 0.5;
        return settings;
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // A file left behind is accepted. Only I/O and access errors are swallowed.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Prints the page to a temporary PDF with the page's print settings. The path of
    /// the file, or null when it could not be made.</summary>
    private async Task<string?> SavePreviewAsync()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
        try
        {
            if (await webView.CoreWebView2.PrintToPdfAsync(path, PagePrintSettings()))
            {
                return path;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
        }
        DeleteQuietly(path);
        return null;
    }

    private async Task<string> PrintAsync(string id)
    {
        string? preview = await SavePreviewAsync();
        if (preview == null)
        {
            return Page(printed: false, message: "The preview could not be prepared.");
        }

        DialogResult shown;
        using (PreviewForm form = new(environment!, preview, webView.CoreWebView2.DocumentTitle))
        {
            shown = form.ShowDialog(this);
        }
        // The preview file is deleted whether or not printing goes on. The printer gets the live
        // page, not this file.
        DeleteQuietly(preview);
        if (shown != DialogResult.OK)
        {
            // Cancelling replies with an empty message.
            return Page(printed: false, message: "");
        }

        using PrintDialog dialog = new()
        {
            UseEXDialog = true,
            AllowSomePages = false,
            AllowSelection = false,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return Page(printed: false, message: "");
        }

        CoreWebView2PrintSettings settings = PagePrintSettings();
        settings.PrinterName = dialog.PrinterSettings.PrinterName;
        // At least one copy is always sent.
        settings.Copies = Math.Max(1, (int)dialog.PrinterSettings.Copies);
        settings.Collation = dialog.PrinterSettings.Collate
            ? CoreWebView2PrintCollation.Collated
            : CoreWebView2PrintCollation.Uncollated;
        try
        {
            CoreWebView2PrintStatus status = await webView.CoreWebView2.PrintAsync(settings);
            return status switch
            {
                CoreWebView2PrintStatus.Succeeded => Page(printed: true, message: "Sent to " + dialog.PrinterSettings.PrinterName),
                CoreWebView2PrintStatus.PrinterUnavailable => Page(printed: false, message: "That printer is not available."),
                _ => Page(printed: false, message: "The page could not be printed."),
            };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return Page(printed: false, message: "The page could not be printed.");
        }

        // The id is inserted raw, as MethodOf read it, and the message is JSON-escaped. "ok" is
        // true even when nothing printed; "printed" says which.
        string Page(bool printed, string message) =>
            "{\"id\":" + id + ",\"ok\":true,\"result\":{\"printed\":" + (printed ? "true" : "false")
            + ",\"message\":" + JsonSerializer.Serialize(message) + "}}";
    }

    /// <summary>Exercises the real hosted page end to end and leaves the findings in the
    /// self-test file, with the preview and screen captures beside it.</summary>
    private async Task SelfTestAsync(bool navigated)
    {
        // This stands when navigation failed, since the loop then never runs.
        string json = "{\"error\":\"navigation failed\"}";
        try
        {
            // It polls every 100 ms, up to 50 times (about five seconds plus script time), until
            // the page sets data-ready.
            for (int attempt = 0; navigated && attempt < 50; attempt++)
            {
                // ExecuteScriptAsync returns JSON; the script returns a string, so one Deserialize
                // yields the inner JSON text.
                json = JsonSerializer.Deserialize<string>(await webView.CoreWebView2.ExecuteScriptAsync(@"(() => {
  const text = (el) => (el ? el.innerText.replace(/\s+/g, ' ').trim() : null);
  return JSON.stringify({
    title: document.title,
    hostIsNative: !!window.nortalixHost && !!window.chrome?.webview,
    tabs: document.querySelectorAll('.tab').length,
    logo: document.getElementById('brand-logo')?.naturalWidth || 0,
    gear: !!document.getElementById('settings-button'),
    gate: document.getElementById('gate')?.hidden === false ? text(document.getElementById('gate')) : null,
    licensee: text(document.getElementById('licensee')),
    ready: document.documentElement.dataset.ready || null,
    firstRow: text(document.querySelector('.prices tbody tr')),
    lastRow: text(document.querySelector('.prices tr.addl')),
  });
})()")) ?? "null";
                // ready is null until set, so "ready":" appears in the compact output only once it
                // holds a string.
                if (json.Contains("\"ready\":\""))
                {
                    break;
                }
                await Task.Delay(100);
            }
        }
        catch (Exception ex)
        {
            json = "{\"error\":" + JsonSerializer.Serialize(ex.ToString()) + "}";
        }
        // The findings are written before the preview is tried.
        File.WriteAllText(selfTestFile!, json);

        // The print path has to work too: render the preview PDF, keep a copy of it, and
        // show it in the preview window, capturing what that window displays.
        string? preview = await SavePreviewAsync();
        if (preview != null)
        {
            // Captures are named from the findings file: for example, out.json gives out.pdf,
            // out.preview.txt, out.preview.png and out.screen.png.
            File.Copy(preview, Path.ChangeExtension(selfTestFile!, ".pdf"), overwrite: true);
#pragma warning disable CA1416, WFO1000
            using (PreviewForm form = new(environment!, preview, "self-test"))
            {
                form.Shown += async (_, _) =>
                {
                    // This is true only if Loaded finished within 15 s and its result is true.
                    bool loaded = await Task.WhenAny(form.Loaded, Task.Delay(15000)) == form.Loaded && await form.Loaded;
                    File.WriteAllText(Path.ChangeExtension(selfTestFile!, ".preview.txt"), loaded ? "preview displayed" : "preview FAILED");
                    if (loaded)
                    {
                        await Task.Delay(3000);
                        await form.CaptureAsync(Path.ChangeExtension(selfTestFile!, ".preview.png"));

                        // Also capture what is actually on screen, because the page being
                        // scrolled is the obvious failure mode.
                        form.Activate();
                        await Task.Delay(500);
                        // The client area in screen coordinates is used, so the capture holds
                        // whatever is on screen there, including anything covering it.
                        Rectangle bounds = form.RectangleToScreen(form.ClientRectangle);
                        using Bitmap screen = new(bounds.Width, bounds.Height);
                        using (Graphics g = Graphics.FromImage(screen))
                        {
                            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                        }
                        screen.Save(Path.ChangeExtension(selfTestFile!, ".screen.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    form.Close();
                };
                form.ShowDialog(this);
            }
#pragma warning restore CA1416, WFO1000
            DeleteQuietly(preview);
        }

        // The exit code rests on the page reaching ready, not on the preview.
        ExitCode = json.Contains("\"ready\":\"") ? 0 : 1;
        Close();
    }

    private bool IsOurs(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? address))
        {
            return false;
        }
        // Scheme and host only; any path or port on the guide's host counts as ours.
        return address.Scheme == Uri.UriSchemeHttps && address.Host == HostName;
    }

    private void Fail(string message)
    {
        ExitCode = 1;
        // The splash is cleared first, so the window comes back and the close below saves
        // placement.
        Reveal(now: true);
        if (selfTestFile == null)
        {
#pragma warning disable CA1416
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
#pragma warning restore CA1416
        }
        else
        {
            // A self-test writes the error instead of showing a box that would wait for a click.
            File.WriteAllText(selfTestFile, "{\"error\":" + JsonSerializer.Serialize(message) + "}");
        }
        // Closing ends Application.Run, which then returns ExitCode 1.
        Close();
    }
}
