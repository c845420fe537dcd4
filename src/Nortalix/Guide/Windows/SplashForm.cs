/*
 * Shows a borderless, topmost splash card that fades in, animates a colour strip along its bottom
 * edge and fades out on request. A stopwatch started in the constructor drives everything: fade-in
 * opacity, the minimum display time reported by RemainingMs, and the strip's phase. A 15 ms timer,
 * started when the form is shown, calls Step on each tick; Step adjusts opacity and repaints only
 * the strip. Finish records when the fade-out started; Step then lowers opacity over FadeMs and
 * closes the form. If the timer is not running yet, Finish closes the form at once.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Nortalix.Guide.Windows;

// A borderless window shown at startup, with a coloured strip moving along its bottom edge.
internal sealed class SplashForm : Form
{
    // 640×330 at 96 DPI, scaled by the display's DPI.
    private const int BaseWidth = 640;
    private const int BaseHeight = 330;
    // How long the fade in and the fade out take.
    private const int FadeMs = 140;

    private readonly Guide guide;
    private readonly int guideYear;
    /// <summary>
    /// Null when no icon could be read; disposed in Dispose.
    /// </summary>
    private readonly Bitmap? logo;

    /// <summary>How long the window stays on screen at a minimum, so it never just flashes.</summary>
    public const int MinimumMs = 2000;

    /// <summary>
    /// Used only to ask for rounded window corners.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private static readonly Color TopColor = Color.FromArgb(0x1d, 0x4f, 0x91);
    private static readonly Color BottomColor = Color.FromArgb(0x0c, 0x22, 0x45);
    private static readonly Color[] TabColors =
    [
        Color.FromArgb(0xf7, 0x94, 0x1d),
        Color.FromArgb(0xff, 0xec, 0x00),
        Color.FromArgb(0x2e, 0xa3, 0xf2),
        Color.FromArgb(0xff, 0x6b, 0xff),
        Color.FromArgb(0x35, 0xd4, 0x35),
        Color.FromArgb(0xf2, 0x1c, 0x1c),
    ];

    // Drives the fades and the moving strip.
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 15 };
    /// <summary>
    /// Running from construction, not from when the form is shown.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// -1 means no fade-out has been requested.
    /// </summary>
    private long fadeOutStart = -1;

    public SplashForm(Guide guide, int guideYear)
    {
        this.guide = guide;
        this.guideYear = guideYear;
        logo = LoadLogo();

        Text = guide.Name;
        Icon = MainForm.AppIcon;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = BottomColor;
        DoubleBuffered = true;
        // Starts invisible; Step raises the opacity.
        Opacity = 0;

        float dpi = MainForm.ScreenDpi / 96f;
        // At 144 DPI the factor is 1.5, giving 960×495.
        ClientSize = new Size((int)(BaseWidth * dpi), (int)(BaseHeight * dpi));

        timer.Tick += (_, _) => Step();
        // The clock is already running, so if showing takes longer than FadeMs the first tick goes
        // straight to full opacity.
        Shown += (_, _) => timer.Start();
    }

    /// <summary>How much of the minimum display time has not elapsed yet.</summary>
    public int RemainingMs => (int)Math.Max(0, MinimumMs - clock.ElapsedMilliseconds);

    /// <summary>Fades the window out and then closes it.</summary>
    public void Finish()
    {
        // Calling it after disposal does nothing.
        if (IsDisposed) return;
        // Only the first call records a start time, so repeated calls do not restart the fade.
        if (fadeOutStart < 0) fadeOutStart = clock.ElapsedMilliseconds;
        // Before Shown the timer is off and nothing would ever close the form, so it closes
        // without fading.
        if (!timer.Enabled) Close();
    }

    private void Step()
    {
        long now = clock.ElapsedMilliseconds;

        if (fadeOutStart >= 0)
        {
            // 70 ms after Finish, remaining is 1 − 70/140 = 0.5.
            double remaining = 1.0 - ((now - fadeOutStart) / (double)FadeMs);
            if (remaining <= 0)
            {
                timer.Stop();
                Close();
                return;
            }
            // Math.Min stops a fade-out begun during the fade-in from brightening the card: at
            // opacity 0.3 with 0.9 remaining it stays at 0.3.
            Opacity = Math.Min(Opacity, remaining);
        }
        else if (Opacity < 1)
        {
            // 70 ms after construction this gives 0.5; it is capped at 1.
            Opacity = Math.Min(1, now / (double)FadeMs);
        }

        // Only the strip's rectangle is invalidated each tick; the rest of the card is repainted
        // only when the window asks for it.
        Invalidate(BarBounds());
    }

    // The executable's own icon at 256×256, or the app icon if that cannot be read.
    private static Bitmap? LoadLogo()
    {
        try
        {
            using Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            using Icon? large = icon == null ? null : new Icon(icon, 256, 256);
            // Null when the executable has no associated icon; new Icon(icon, 256, 256) takes the
            // image closest to that size.
            return large?.ToBitmap();
        }
        catch (Exception exception) when (exception is ArgumentException or System.IO.IOException or ExternalException)
        {
            // Also null if MainForm.AppIcon is null.
            return MainForm.AppIcon?.ToBitmap();
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            // CS_DROPSHADOW gives the card a native shadow.
            createParams.ClassStyle |= 0x00020000;
            return createParams;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Ask for rounded corners.
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWCP_ROUND = 2;
        int preference = DWMWCP_ROUND;
        // The returned HRESULT is not checked.
        DwmSetWindowAttribute(Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref preference, sizeof(int));
    }

    /// <summary>
    /// Converts a 96-DPI length to pixels: at 120 DPI, S(4) is 5.
    /// </summary>
    private float S(float v) => v * MainForm.ScreenDpi / 96f;

    /// <summary>
    /// A full-width strip along the bottom edge, ceil(S(4)) pixels high, so 6 px at 144 DPI.
    /// </summary>
    private Rectangle BarBounds() => new(0, ClientSize.Height - (int)Math.Ceiling(S(4)),
        ClientSize.Width, (int)Math.Ceiling(S(4)));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var bounds = ClientRectangle;
        using (var background = new System.Drawing.Drawing2D.LinearGradientBrush(
            bounds, TopColor, BottomColor, 115f))
        {
            g.FillRectangle(background, bounds);
        }

        // A soft light in the top-left corner, fading to transparent.
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // The ellipse extends past the top-left corner, so only part of the
            // white-to-transparent glow falls inside the card.
            var rect = new RectangleF(S(-120), S(-160), S(520), S(480));
            path.AddEllipse(rect);
            using var sheen = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(0x37, 255, 255, 255),
                SurroundColors = [Color.FromArgb(0, 255, 255, 255)],
            };
            g.FillPath(sheen, path);
        }

        // The logo, fitted into a square on the left.
        float logoSize = S(176);
        // Centred vertically, then raised by S(8).
        var logoRect = new RectangleF(S(40), (bounds.Height - logoSize) / 2 - S(8), logoSize, logoSize);
        if (logo is not null)
        {
            // One scale factor for both axes keeps the aspect ratio; a 256×256 logo in a 176-px
            // square uses 0.6875 and is centred.
            float scale = Math.Min(logoRect.Width / logo.Width, logoRect.Height / logo.Height);
            float w = logo.Width * scale, h = logo.Height * scale;
            g.DrawImage(logo, logoRect.X + (logoRect.Width - w) / 2, logoRect.Y + (logoRect.Height - h) / 2, w, h);
        }

        // Segoe UI Variable Display where it is installed, otherwise Segoe UI.
        string face = HasFont("Segoe UI Variable Display") ? "Segoe UI Variable Display" : "Segoe UI";
        float x = S(244), y = S(70);
        using (var white = new SolidBrush(Color.White))
        using (var faint = new SolidBrush(Color.FromArgb(190, 255, 255, 255)))
        using (var footer = new SolidBrush(Color.FromArgb(140, 255, 255, 255)))
        using (var highlight = new SolidBrush(TabColors[1]))
        {
            // Pixel units, so S alone sets the size and the Graphics DPI adds no further scaling.
            using (var f = new Font(face, S(10.5f), FontStyle.Bold, GraphicsUnit.Pixel))
                DrawSpaced(g, "NORTALIX & ASSOCIATES, INC.", f, faint, x, y, S(2.6f));
            y += S(20);
            using (var f = new Font(face, S(34), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.DrawString("Nortalix Pricing for", f, white, x - S(2), y); y += S(40);
                g.DrawString(guide.ShortName, f, white, x - S(2), y); y += S(50);
            }
            using (var f = new Font(face, S(28), FontStyle.Bold, GraphicsUnit.Pixel))
                g.DrawString(guideYear.ToString(CultureInfo.InvariantCulture), f, highlight, x - S(1), y);

            // The version is this executable's ProductVersion without the part after the '+'.
            using (var f = new Font("Segoe UI", S(11), FontStyle.Regular, GraphicsUnit.Pixel))
            {
                string version = Application.ProductVersion.Split('+')[0];
                // Drawn S(40) above the bottom edge, above the strip.
                g.DrawString($"© {guideYear} Jordan Avery. All rights reserved.", f, footer,
                    S(40), bounds.Height - S(40));
                string right = $"Version {version}";
                var size = g.MeasureString(right, f);
                // Right-aligned by measuring the text and subtracting its width from the right
                // margin.
                g.DrawString(right, f, footer, bounds.Width - S(36) - size.Width, bounds.Height - S(40));
            }

            // Drawn last so the strip sits on top of the background.
            DrawBar(g);
        }
    }

    // A strip of the six colours sliding along the bottom edge.
    private void DrawBar(Graphics g)
    {
        var bar = BarBounds();
        using (var track = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
            g.FillRectangle(track, bar);

        float seg = S(34);
        float total = seg * TabColors.Length;
        float travel = bar.Width + total;
        // One pass takes 1600 ms and the offset runs from −total to bar.Width, so the strip enters
        // from the left and leaves fully at the right before it wraps. With a 640-px bar and 34-px
        // segments, total is 204 and travel 844; at 800 ms the offset is 0.5 × 844 − 204 = 218.
        float offset = (float)((clock.ElapsedMilliseconds % 1600) / 1600.0) * travel - total;

        // Anti-aliasing is off and each segment is one pixel wider than its step, so neighbouring
        // colours meet with hard edges and leave no gap.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        for (int i = 0; i < TabColors.Length; i++)
        {
            using var brush = new SolidBrush(TabColors[i]);
            g.FillRectangle(brush, offset + i * seg, bar.Y, seg + 1, bar.Height);
        }
    }

    private static void DrawSpaced(Graphics g, string text, Font f, Brush b, float x, float y, float spacing)
    {
        // Draws the text one character at a time with extra spacing between them.
        foreach (char c in text)
        {
            string s = c.ToString();
            // GenericTypographic drops GDI+'s extra padding when drawing and measuring, so spacing
            // is the only gap between characters.
            g.DrawString(s, f, b, x, y, StringFormat.GenericTypographic);
            x += g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic).Width + spacing;
        }
    }

    // Does a face — e.g. "Segoe UI Variable Display" — exist on this machine's font list?
    private static bool HasFont(string name)
    {
        using var families = new System.Drawing.Text.InstalledFontCollection();
        // Exact, case-sensitive comparison with each family name.
        return families.Families.Any(f => f.Name == name);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer and logo are released here; the stopwatch holds nothing that needs
            // disposing.
            timer.Dispose();
            logo?.Dispose();
        }
        base.Dispose(disposing);
    }
}
