/*
 * Draws a flat dialog button with rounded corners and its own colours: a filled blue face for the
 * primary command, a card-coloured face otherwise, and muted text when disabled. It can also draw
 * a small down-pointing triangle when the button opens a menu. All painting is done by hand in
 * OnPaint and scales with the control's DPI.
 */
#pragma warning disable CA1416
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CloudDesktop.Client;

/// <summary>A dialog command with a stable rounded, high-contrast face.</summary>
sealed class DesktopActionButton : Button
{
    internal bool Primary { get; init; }
    internal bool DropDown { get; init; }

    internal DesktopActionButton(string text, bool primary = false, bool dropDown = false)
    {
        Text = text;
        Primary = primary;
        DropDown = dropDown;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Font = new("Microsoft YaHei UI", 9.5f);
        Cursor = Cursors.Hand;
        // Turning on UserPaint and double buffering means OnPaint draws the whole face without the
        // system button look and without flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // Clearing to the parent's colour first hides the square corners left outside the rounded
        // path.
        graphics.Clear(Parent?.BackColor ?? Ui.Card);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = this.ScreenDpi / 96f;
        // The half-pixel inset, scaled, keeps a border pen that is `scale` wide inside the client
        // area. At 144 DPI, scale is 1.5.
        RectangleF rectangle = new(0.5f * scale, 0.5f * scale,
            Width - scale, Height - scale);
        // This is the box each corner arc is drawn in, so the visible corner radius is half of it.
        // It is capped at the rectangle height so short buttons never get arcs that overlap.
        float radius = Math.Min(12 * scale, rectangle.Height);
        using GraphicsPath path = new();
        path.AddArc(rectangle.Left, rectangle.Top, radius, radius, 180, 90);
        path.AddArc(rectangle.Right - radius, rectangle.Top, radius, radius, 270, 90);
        path.AddArc(rectangle.Right - radius, rectangle.Bottom - radius, radius, radius, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - radius, radius, radius, 90, 90);
        path.CloseFigure();
        Color fill = Primary && Enabled ? Ui.Blue : Ui.Card;
        Color foreground = Enabled ? (Primary ? Color.White : Ui.Text) : Ui.Muted;
        using (SolidBrush brush = new(fill))
            graphics.FillPath(brush, path);
        using (Pen border = new(Primary && Enabled ? Ui.Blue : Ui.Border, scale))
            graphics.DrawPath(border, path);

        Rectangle content = ClientRectangle;
        // Takes 17 scaled pixels off the right side so the centred text does not run into the
        // triangle drawn near Width - 13*scale.
        if (DropDown) content.Width -= (int)Math.Round(17 * scale);
        TextRenderer.DrawText(graphics, Text, Font, content, foreground,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        if (DropDown)
        {
            float x = Width - 13 * scale, y = Height / 2f;
            using SolidBrush brush = new(foreground);
            graphics.FillPolygon(brush, new[] {
                new PointF(x - 3 * scale, y - 1.5f * scale),
                new PointF(x + 3 * scale, y - 1.5f * scale),
                new PointF(x, y + 2 * scale)
            });
        }
        if (Focused && ShowFocusCues)
        {
            Rectangle focus = ClientRectangle;
            // The focus rectangle is pulled in by 4 scaled pixels so it stays clear of the rounded
            // border.
            focus.Inflate((int)(-4 * scale), (int)(-4 * scale));
            ControlPaint.DrawFocusRectangle(graphics, focus, foreground, fill);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The font is created in the constructor and owned by this button, so it is released here.
        if (disposing) Font.Dispose();
        base.Dispose(disposing);
    }
}
