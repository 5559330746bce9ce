/*
 * Shared look of every window: a seven-colour palette per theme and factories for the labels,
 * buttons and text boxes the forms build. The palette properties always return the current
 * theme's colours, so controls built later pick up a theme change. ApplyTheme switches the palette
 * and recolours controls that already exist, and those that join them later, by swapping each
 * palette colour for the colour of the same name in the new theme. That mapping works only because no colour appears twice across the
 * palettes.
 */
using System.Drawing.Drawing2D;

namespace CloudDesktop.Client;

/// <summary>Theme palette and control factories shared by all forms.</summary>
static class Ui
{
    /// <summary>
    /// Each palette lists its colours in the order Side, Border, Muted, Background, Card, Blue,
    /// Text. "黑暗" is the default theme. All fourteen colours are different from each other.
    /// </summary>
    private static readonly Dictionary<string, Color[]> Palettes = new()
    {
        ["黑暗"] = [Color.FromArgb(21, 24, 31), Color.FromArgb(54, 60, 73), Color.FromArgb(139, 148, 163),
            Color.FromArgb(28, 32, 40), Color.FromArgb(38, 43, 54), Color.FromArgb(59, 130, 246), Color.FromArgb(229, 232, 238)],
        ["明亮"] = [Color.FromArgb(233, 236, 242), Color.FromArgb(208, 213, 223), Color.FromArgb(98, 106, 121),
            Color.FromArgb(245, 246, 249), Color.FromArgb(254, 254, 255), Color.FromArgb(37, 99, 235), Color.FromArgb(27, 31, 39)],
    };
    private static Color[] palette = Palettes["黑暗"];
    /// <summary>One font per point size, shared by every control that is given it, so none is disposed.</summary>
    private static readonly Dictionary<float, Font> Fonts = new();

    internal static Color Side => palette[0];
    internal static Color Border => palette[1];
    internal static Color Muted => palette[2];
    internal static Color Background => palette[3];
    internal static Color Card => palette[4];
    internal static Color Blue => palette[5];
    internal static Color Text => palette[6];

    internal static Font Font(float size) =>
        Fonts.TryGetValue(size, out var font) ? font : Fonts[size] = new Font("Microsoft YaHei UI", size);

    /// <summary>An auto-sized label in the theme's text colour unless a colour is given.</summary>
    internal static Label Label(string text, float size, Color? color = null) =>
        new() { Text = text, AutoSize = true, Font = Font(size), ForeColor = color ?? Text };

    /// <summary>
    /// A flat, borderless button. Without a back colour it is a blue primary button. Blue buttons
    /// get white text, all others the theme's text colour.
    /// </summary>
    internal static Button Button(string text, EventHandler? click = null, Color? back = null)
    {
        var face = back ?? Blue;
        var button = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, BackColor = face, ForeColor = face == Blue ? Color.White : Text,
            Font = Font(10), Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        if (click is not null) button.Click += click;
        return button;
    }

    /// <summary>A single-line text box on the page background, masked when password is true.</summary>
    internal static TextBox Input(bool password = false) => new()
    {
        BorderStyle = BorderStyle.FixedSingle, BackColor = Background, ForeColor = Text,
        Font = Font(10.5f), UseSystemPasswordChar = password
    };

    /// <summary>
    /// Clips the control to a rounded rectangle with the given corner radius and clips it again on
    /// every resize. With squareTop the top corners stay square, for a control that sits against
    /// the top edge of its parent. The radius shrinks to fit controls smaller than two radii.
    /// </summary>
    internal static void Round(Control control, int radius, bool squareTop = false)
    {
        void clip(object? sender, EventArgs e)
        {
            int width = control.Width, height = control.Height;
            int diameter = Math.Max(1, Math.Min(2 * radius, Math.Min(width, height)));
            using var path = new GraphicsPath();
            if (squareTop) path.AddLine(0, 0, width, 0);
            else
            {
                path.AddArc(0, 0, diameter, diameter, 180, 90);
                path.AddArc(width - diameter, 0, diameter, diameter, 270, 90);
            }
            path.AddArc(width - diameter, height - diameter, diameter, diameter, 0, 90);
            path.AddArc(0, height - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            // The control keeps no other reference to the previous region, so it is freed here.
            var previous = control.Region;
            control.Region = new Region(path);
            previous?.Dispose();
        }
        control.Resize += clip;
        clip(null, EventArgs.Empty);
    }

    /// <summary>
    /// Makes the named theme current ("明亮" is light, anything else dark) and recolours the tree
    /// under root. A colour from any palette is replaced by the current palette's colour of the
    /// same name, so a window left over from an earlier theme is brought up to date as well.
    /// Colours outside the palettes, such as white text on blue, are left alone.
    /// </summary>
    internal static void ApplyTheme(Control root, string theme)
    {
        palette = Palettes.TryGetValue(theme, out var chosen) ? chosen : Palettes["黑暗"];
        Recolor(root);
    }

    private static void Recolor(Control control)
    {
        // A parent is recoloured before its children, so a child that inherits its parent's
        // colour already reads the new colour and maps to itself.
        // Only colours that change are assigned, so inherited and system colours stay as they are.
        if (Map(control.BackColor) is var back && back != control.BackColor) control.BackColor = back;
        if (Map(control.ForeColor) is var fore && fore != control.ForeColor) control.ForeColor = fore;
        foreach (Control child in control.Controls) Recolor(child);
        control.Invalidate();
        // A control that joins the tree later, such as a page panel that was detached while the
        // theme changed, is brought up to date as it joins. Removing first keeps one subscription.
        control.ControlAdded -= Joined;
        control.ControlAdded += Joined;
    }

    private static void Joined(object? sender, ControlEventArgs e) => Recolor(e.Control);

    private static Color Map(Color color)
    {
        foreach (var colors in Palettes.Values)
            if (Array.IndexOf(colors, color) is var index and >= 0) return palette[index];
        return color;
    }
}
