// Stand-in for the WebView2 package's Microsoft.Web.WebView2.Core, which can't run here (it needs
// Edge's runtime on Windows). It is no browser: it runs no script and draws no page. It has only
// the members that the guide calls, with the package's signatures.
#nullable disable
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Never thrown: the stand-in needs no runtime.</summary>
public class WebView2RuntimeNotFoundException : Exception
{
}

public class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }

    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        => new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase };

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public class CoreWebView2
{
    private readonly List<Regex> filters = new();
    private readonly List<string> scripts = new();
    private readonly WinForms.WebView2 view;
    private string source = "about:blank";
    private string document = "";

    internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 view)
    {
        Environment = environment;
        this.view = view;
    }

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Settings Settings { get; } = new();

    /// <summary>The document's &lt;title&gt;.</summary>
    public string DocumentTitle => Regex.Match(document, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim();

    /// <summary>The messages handed to the page, oldest first.</summary>
    internal List<string> MessagesToPage { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // The stand-in has no frames and opens no windows.
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        => filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));

    /// <summary>Kept, never run.</summary>
    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        scripts.Add(javaScript);
        return Task.FromResult(scripts.Count.ToString());
    }

    /// <summary>Runs nothing: the answer is always JSON null.</summary>
    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    /// <summary>The document comes from WebResourceRequested where a filter matches the address,
    /// from disk for a file:// address, and otherwise not at all.</summary>
    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        int status = 0;
        if (!starting.Cancel)
        {
            Stream content = null;
            if (filters.Any(filter => filter.IsMatch(uri)))
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, requested);
                content = requested.Response?.Content;
                status = requested.Response?.StatusCode ?? 0;
            }
            else if (System.Uri.TryCreate(uri, UriKind.Absolute, out Uri address) && address.IsFile && File.Exists(address.LocalPath))
            {
                content = File.OpenRead(address.LocalPath);
                status = 200;
            }
            using (var reader = new StreamReader(content ?? Stream.Null))
            {
                document = reader.ReadToEnd();
            }
            source = uri;
            Show();
        }
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = status is >= 200 and < 300 });
    }

    /// <summary>What the page's window.chrome.webview.postMessage would send.</summary>
    internal void PostWebMessageFromPage(string webMessageAsJson)
        => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = webMessageAsJson });

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        MessagesToPage.Add(webMessageAsJson);
        Show();
    }

    /// <summary>There is no renderer to make a PDF with.</summary>
    public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null) => Task.FromResult(false);

    /// <summary>There is no printer.</summary>
    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        => Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);

    /// <summary>What the control shows, as a PNG.</summary>
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
    {
        using Bitmap image = new(view.Width, view.Height);
        view.DrawToBitmap(image, new Rectangle(Point.Empty, view.Size));
        image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Png);
        return Task.CompletedTask;
    }

    private void Show() => view.Show(source + "\r\n\r\n" + document + "\r\n\r\n" + string.Concat(MessagesToPage.Select(m => "To the page: " + m + "\r\n")));
}
