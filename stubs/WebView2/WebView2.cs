// Stand-in for the WebView2 package's Windows Forms control, which can't run here. It shows the
// document's address and text and the messages handed to the page, above one line where a person
// types a message as the page would post it (Enter sends it).
#nullable disable
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

// A Panel rather than the package's Control: Mono fills a Control's docked text box only one line high.
public class WebView2 : Panel
{
    private readonly TextBox page = new() { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
    private readonly TextBox message = new() { Dock = DockStyle.Bottom };

    public WebView2()
    {
        Controls.Add(page);
        Controls.Add(message);
        message.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && CoreWebView2 != null)
            {
                e.SuppressKeyPress = true;
                CoreWebView2.PostWebMessageFromPage(message.Text);
                message.Clear();
            }
        };
    }

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(), this);
        return Task.CompletedTask;
    }

    internal void Show(string text) => page.Text = text;
}
