/*
 * Shows a PDF in a WebView2 inside a modal dialog whose Print… and Close buttons return OK or
 * Cancel to the caller. The Load handler attaches the WebView2 to the caller's environment, hides
 * most of the PDF viewer's own controls and navigates to the file. Loaded then completes with the
 * navigation's success flag, or with false if initialisation throws one of the caught exception
 * types. CaptureAsync needs the initialised CoreWebView2, so callers should await Loaded before
 * calling it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Nortalix.Guide.Windows;

internal sealed class PreviewForm : Form
{
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 view;
    /// <summary>
    /// Set at most once: TrySetResult ignores every completion after the first, so later
    /// navigations cannot change the result.
    /// </summary>
    private readonly TaskCompletionSource<bool> loaded = new();

    /// <summary>Completes once the PDF in the preview has rendered.</summary>
    public Task<bool> Loaded => loaded.Task;

    /// <summary>Writes the current page of the rendered PDF, as it is seen here, to a PNG file.</summary>
    public async Task CaptureAsync(string pngPath)
    {
        // File.Create overwrites an existing file; CoreWebView2 is null until the Load handler has
        // initialised it.
        using var file = File.Create(pngPath);
        await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
    }

    public PreviewForm(CoreWebView2Environment environment, string pdfPath, string pageTitle)
    {
        Text = $"Print preview – {pageTitle}";
        Icon = MainForm.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Capped at 920×1040 but kept 80 px inside the cursor's screen; a 1366×728 working area
        // gives 920×648.
        ClientSize = new Size(Math.Min(920, workingArea.Width - 80), Math.Min(1040, workingArea.Height - 80));
        MinimumSize = new Size(480, 400);

        view = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };

        // A button's DialogResult closes a modal form and hands that value back to ShowDialog.
        var print = new Button { Text = "Print…", AutoSize = true, Padding = new Padding(14, 4, 14, 4), DialogResult = DialogResult.OK };
        var close = new Button { Text = "Close", AutoSize = true, Padding = new Padding(14, 4, 14, 4), DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(10) };
        // With right-to-left flow the first control added sits at the right edge, so Close ends up
        // right of Print.
        buttons.Controls.Add(close);
        buttons.Controls.Add(print);

        AcceptButton = print;
        CancelButton = close;
        // Docking is laid out from the end of the Controls collection, so the bottom panel is
        // placed first and the filled view takes only the space above it.
        Controls.Add(view);
        Controls.Add(buttons);

        Load += async (_, _) =>
        {
            try
            {
                await view.EnsureCoreWebView2Async(environment);
                CoreWebView2Settings settings = view.CoreWebView2.Settings;
                // Save, print and the other listed items are hidden from the PDF viewer's toolbar,
                // so printing goes through this form's own button.
                settings.HiddenPdfToolbarItems = CoreWebView2PdfToolbarItems.Save | CoreWebView2PdfToolbarItems.Print | CoreWebView2PdfToolbarItems.SaveAs | CoreWebView2PdfToolbarItems.Rotate | CoreWebView2PdfToolbarItems.Bookmarks | CoreWebView2PdfToolbarItems.Search | CoreWebView2PdfToolbarItems.FullScreen | CoreWebView2PdfToolbarItems.MoreSettings;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                // Marking the request handled without supplying a window stops links from opening
                // new windows.
                view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                // Subscribed before Navigate so the first completion cannot be missed.
                view.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                view.CoreWebView2.Navigate(new Uri(pdfPath).AbsoluteUri);
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or COMException)
            {
                // Other exception types are not caught here.
                loaded.TrySetResult(false);
            }
        };
    }
}
