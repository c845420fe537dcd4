using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace Nortalix.Guide.Windows;

/// <summary>The main window's size, position, and state, persisted between runs.</summary>
/// <param name="X">Screen X of the window's left edge.</param>
/// <param name="Y">Screen Y of the window's top edge.</param>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
/// <param name="Maximized">Whether the window was maximized when it last closed.</param>
internal sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized)
{
    /// <summary>The saved position and size as a rectangle.</summary>
    [JsonIgnore]
    public Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>Reads a saved placement; null when there is none or it no longer fits any screen.</summary>
    public static WindowPlacement? Load(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // A file holding JSON null deserializes to null, and the pattern below turns that into
            // null too.
            var placement = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(file));
            // A zero or negative size is treated as no saved placement.
            return placement is { Width: > 0, Height: > 0 } && placement.Fits() ? placement : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                    or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save(string file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Saving the window size is not worth a dialog.
        }
    }

    // Enough of the titlebar on some screen to grab and move it back with, and not larger than
    // that screen's work area — so a window once dragged onto a bigger monitor cannot outgrow
    // the user's current one.
    private bool Fits()
    {
        // The top 32 px of the window are taken as its titlebar.
        var titlebar = new Rectangle(X, Y, Width, 32);
        return Screen.AllScreens.Any(screen =>
        {
            var work = screen.WorkingArea;
            var visible = Rectangle.Intersect(work, titlebar);
            // At least 120×16 px of that strip must lie on one screen, and the window may exceed
            // that screen's work area by at most 16 px each way. A 1920×1040 work area allows up
            // to 1936×1056.
            return visible.Width >= 120 && visible.Height >= 16
                && Width <= work.Width + 16 && Height <= work.Height + 16;
        });
    }
}
