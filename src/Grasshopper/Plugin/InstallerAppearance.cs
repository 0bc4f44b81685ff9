/*
 * Paints the installer component's card. It draws a shared frame, up to three rounded action
 * buttons with line-drawn icons, a status message, an optional progress bar and, after a failure,
 * a help line. Button supplies the rectangles that layout and hit-testing also use. Each color is
 * picked from a light and a night value by the dark flag.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class InstallerAppearance
{
    /// <summary>
    /// Buttons are 31 pixels high and 37 apart, leaving 6-pixel gaps. Index 0 starts 139 below the
    /// top, 1 at 176 and 2 at 213, each inset 13 pixels on both sides.
    /// </summary>
    internal static RectangleF Button(RectangleF bounds, int index) =>
        new(bounds.Left + 13, bounds.Top + 139 + index * 37, bounds.Width - 26, 31);

    internal static void Draw(
        Graphics graphics,
        RectangleF bounds,
        RectangleF[] buttons,
        bool dark,
        bool busy,
        bool failed,
        string status,
        int hovered,
        bool selected = false,
        Image? logo = null,
        double? progress = null,
        string? helpUrl = null)
    {
        // Saving the state lets the closing Restore undo the anti-aliasing change for whatever the
        // canvas draws next.
        var state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        CommunityAppearance.Frame(graphics, bounds, dark, selected, "AltaVex", logo);
        using var text = new SolidBrush(Color(dark, "15243D", "ECF3FC"));
        using var muted = new SolidBrush(Color(dark, "577087", "A0B3C9"));
        using var danger = new SolidBrush(Color(dark, "AF253D", "FFA7B7"));
        using var outline = new Pen(Color(dark, "BCD1D6", "42566D"));
        using var mono = new Font("Consolas", 8.5F);
        using var small = new Font("Segoe UI", 7.5F);
        using var strong = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        using var format = new StringFormat
        {
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisWord
        };
        // Labels holds three entries, so buttons must hold at most three rectangles.
        string[] labels = [busy ? "Working..." : "Download AltaVex", "Check for updates", "Download page"];
        for (var i = 0; i < buttons.Length; i++)
        {
            // The third button is drawn only after a failure, which matches the mouse handling
            // that ignores it otherwise.
            if (i == 2 && !failed) continue;
            using var path = CustomVariableAppearance.Rounded(buttons[i], 7);
            // Hover highlighting is suppressed while busy, so the buttons look inert.
            using var fill = new SolidBrush(hovered == i && !busy ? Color(dark, "DCEAF5", "2E4361") : Color(dark, "F8FBFC", "202D3D"));
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
            graphics.DrawString(labels[i], mono, busy ? muted : text,
                new RectangleF(buttons[i].Left + 13, buttons[i].Top, buttons[i].Width - 44, buttons[i].Height), format);
            using (var icon = new Pen(Color(dark, "345F85", "99BFDC"), 1.4F)
            { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                var x = buttons[i].Right - 17;
                var y = buttons[i].Top + 15.5F;
                // Icons are centred 17 pixels from the right edge at mid-height: a downward arrow
                // over a bar, a nearly closed arc with a corner, or a diagonal arrow with a
                // corner.
                if (i == 0)
                {
                    graphics.DrawLine(icon, x, y - 5, x, y + 3);
                    graphics.DrawLine(icon, x - 4, y, x, y + 4);
                    graphics.DrawLine(icon, x, y + 4, x + 4, y);
                    graphics.DrawLine(icon, x - 5, y + 6, x + 5, y + 6);
                }
                else if (i == 1)
                {
                    graphics.DrawArc(icon, x - 5, y - 5, 10, 10, 35, 285);
                    graphics.DrawLine(icon, x + 4, y - 4, x + 4, y);
                    graphics.DrawLine(icon, x + 4, y, x, y);
                }
                else
                {
                    graphics.DrawLine(icon, x - 4, y + 4, x + 4, y - 4);
                    graphics.DrawLine(icon, x - 2, y - 4, x + 4, y - 4);
                    graphics.DrawLine(icon, x + 4, y - 4, x + 4, y + 2);
                }
            }
        }
        // When failed, the status moves down from 216 to 254 so it clears the third button, which
        // ends at 244.
        var statusY = bounds.Top + (failed ? 254 : 216);
        var statusBounds = new RectangleF(bounds.Left + 13, statusY, bounds.Width - 26, failed ? 48 : 42);
        // Each " | " separator becomes a line break, so a multi-part status prints one part per
        // line.
        graphics.DrawString(status.Replace(" | ", "\n"), failed ? strong : small, failed ? danger : muted, statusBounds, format);
        if (busy && progress is { } fraction)
        {
            var track = new RectangleF(bounds.Left + 13, bounds.Top + 264, bounds.Width - 26, 5);
            using var background = new SolidBrush(Color(dark, "DCEAF5", "2E4361"));
            using var foreground = new SolidBrush(Color(dark, "345F85", "99BFDC"));
            graphics.FillRectangle(background, track);
            // The fraction is clamped to 0..1. With a 220-pixel track, 0.5 fills 110 pixels and
            // 1.3 fills all 220.
            graphics.FillRectangle(foreground, track.Left, track.Top, track.Width * (float)Math.Clamp(fraction, 0, 1), track.Height);
        }
        if (failed && !string.IsNullOrEmpty(helpUrl))
            graphics.DrawString(helpUrl, small, muted, new RectangleF(bounds.Left + 13, bounds.Top + 310, bounds.Width - 26, 48), format);
        graphics.Restore(state);
        static Color Color(bool dark, string light, string night) => ColorTranslator.FromHtml("#" + (dark ? night : light));
    }
}
