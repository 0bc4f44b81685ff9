using System.Drawing.Drawing2D;

namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>
/// Colours of the custom variable footer and editor, in the light and dark pairs the help tiles
/// use.
/// </summary>
internal sealed record CustomVariablePalette(Color Canvas, Color Surface, Color Field, Color Text, Color Muted,
    Color Accent, Color AccentSoft, Color OnAccent, Color Danger, Color Line)
{
    /// <summary>
    /// A background darker than 0.45 brightness takes the dark colours.
    /// </summary>
    internal static CustomVariablePalette ForBackground(Color background)
    {
        bool dark = background.GetBrightness() < .45;
        Color color(string light, string night) => ColorTranslator.FromHtml("#" + (dark ? night : light));
        return new(color("EDF4FA", "171F29"), color("F8FBFC", "202D3D"), color("FFFFFF", "101821"), color("15243D", "ECF3FC"),
            color("577087", "A0B3C9"), color("345F85", "99BFDC"), color("DCEAF5", "2E4361"), color("FFFFFF", "15243D"),
            color("AF253D", "FFA7B7"), color("BCD1D6", "42566D"));
    }
}

/// <summary>
/// Geometry and painting of the custom variable footer, so the attributes hit-test the same
/// rectangles they draw.
/// </summary>
internal static class CustomVariableAppearance
{
    internal static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        float diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// The rail runs under the value line, inset 12 on each side of the 88-high footer.
    /// </summary>
    internal static RectangleF Rail(RectangleF footer) => new(footer.Left + 12, footer.Top + 48, footer.Width - 24, 28);

    internal static RectangleF EditButton(RectangleF footer) => new(footer.Right - 58, footer.Top + 10, 46, 24);

    /// <summary>
    /// The value index nearest to x along the rail; positions past either end give indices outside
    /// 0 to count - 1, which the component clamps.
    /// </summary>
    internal static int IndexAt(float x, RectangleF rail, int count) =>
        count <= 1 ? 0 : (int)Math.Round((x - rail.Left) / rail.Width * (count - 1), MidpointRounding.AwayFromZero);

    internal static void DrawFooter(Graphics graphics, RectangleF footer, decimal value, string unit, int index, int count,
        bool enabled, CustomVariablePalette palette)
    {
        var state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var card = Rounded(footer, 8))
        using (var surface = new SolidBrush(palette.Surface))
        using (var border = new Pen(palette.Line))
        {
            graphics.FillPath(surface, card);
            graphics.DrawPath(border, card);
        }
        using var valueFont = new Font("Segoe UI", 11f, FontStyle.Bold);
        using var small = new Font("Segoe UI", 6.5f);
        using var text = new SolidBrush(enabled ? palette.Text : palette.Muted);
        using var muted = new SolidBrush(palette.Muted);
        string label = CustomVariableValues.Format(value) + (string.IsNullOrWhiteSpace(unit) ? "" : " " + unit);
        graphics.DrawString(label, valueFont, text, footer.Left + 12, footer.Top + 8);
        graphics.DrawString($"{index + 1} of {count}", small, muted, footer.Left + 14, footer.Top + 30);

        var edit = EditButton(footer);
        using (var button = Rounded(edit, 6))
        using (var fill = new SolidBrush(enabled ? palette.Accent : palette.AccentSoft))
        using (var caption = new SolidBrush(enabled ? palette.OnAccent : palette.Muted))
        using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        {
            graphics.FillPath(fill, button);
            graphics.DrawString("Edit", small, caption, edit, center);
        }

        // The rail is a line with one tick per value and a knob on the selected value.
        var rail = Rail(footer);
        float middle = rail.Top + rail.Height / 2;
        using var line = new Pen(palette.Line, 2f);
        using var accent = new SolidBrush(enabled ? palette.Accent : palette.Muted);
        graphics.DrawLine(line, rail.Left, middle, rail.Right, middle);
        for (int i = 0; i < count; i++)
        {
            float x = count == 1 ? rail.Left + rail.Width / 2 : rail.Left + rail.Width * i / (count - 1);
            graphics.DrawLine(line, x, middle - 4, x, middle + 4);
            if (i == index) graphics.FillEllipse(accent, x - 6, middle - 6, 12, 12);
        }
        graphics.Restore(state);
    }
}

/// <summary>
/// A panel painted as a rounded card on the editor's canvas colour.
/// </summary>
internal sealed class CustomVariableCard : Panel
{
    private readonly CustomVariablePalette _palette;

    internal CustomVariableCard(CustomVariablePalette palette)
    {
        _palette = palette;
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = CustomVariableAppearance.Rounded(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 10);
        using var fill = new SolidBrush(_palette.Surface);
        using var border = new Pen(_palette.Line);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(border, path);
    }
}
