// Stand-in for the WebView2 package: the settings, event arguments and values that the guide
// uses, with the package's names and numbers.
#nullable disable
namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// This stub only stores these settings and nothing reads them; in WebView2 each one switches a
/// browser feature such as the context menu or the developer tools.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public CoreWebView2PdfToolbarItems HiddenPdfToolbarItems { get; set; }
}

/// <summary>
/// This stub's PrintAsync and PrintToPdfAsync never apply these values, unlike WebView2, which uses
/// them for orientation, page size, margins and copies.
/// </summary>
public class CoreWebView2PrintSettings
{
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public bool ShouldPrintBackgrounds { get; set; }
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public string PrinterName { get; set; }
    public int Copies { get; set; }
    public CoreWebView2PrintCollation Collation { get; set; }
}

public class CoreWebView2WebResourceRequest
{
    public string Uri { get; internal set; }
}

public class CoreWebView2WebResourceResponse
{
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; }
    public string WebMessageAsJson { get; internal set; }
}

public enum CoreWebView2WebResourceContext { All = 0 }

public enum CoreWebView2PrintOrientation { Portrait = 0, Landscape = 1 }

public enum CoreWebView2PrintCollation { Default = 0, Collated = 1, Uncollated = 2 }

public enum CoreWebView2PrintStatus { Succeeded = 0, PrinterUnavailable = 1, OtherError = 2 }

public enum CoreWebView2CapturePreviewImageFormat { Png = 0, Jpeg = 1 }

[Flags]
public enum CoreWebView2PdfToolbarItems
{
    None = 0, Save = 1, Print = 2, SaveAs = 4, Rotate = 32, Bookmarks = 256, Search = 1024, FullScreen = 2048, MoreSettings = 4096,
}
