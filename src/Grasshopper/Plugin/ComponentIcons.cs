/*
 * Builds component bitmaps by name on first request and caches them in a lock-guarded dictionary.
 * The "screenshot" icon is drawn in code, and every other name is loaded from an embedded PNG
 * resource.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class ComponentIcons
{
    private static readonly Dictionary<string, Bitmap> Images = [];

    internal static Bitmap Get(string name)
    {
        lock (Images)
        {
            if (Images.TryGetValue(name, out Bitmap? image)) return image;
            if (name == "screenshot")
            {
                // This 24×24 icon is drawn with plain pens, a body rectangle with a small tab and
                // a circle, and is cached like a loaded icon.
                Bitmap screenshot = new(24, 24);
                using Graphics graphics = Graphics.FromImage(screenshot);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using Pen body = new(Color.FromArgb(43, 47, 54), 1.5f);
                using Pen dot = new(Color.FromArgb(50, 106, 245), 1.5f);
                graphics.DrawRectangle(body, 3, 7, 18, 13); graphics.DrawRectangle(body, 7, 4, 6, 3);
                graphics.DrawEllipse(dot, 8, 10, 8, 8);
                return Images[name] = screenshot;
            }
            using Stream stream = typeof(ComponentIcons).Assembly.GetManifestResourceStream($"AltaVex.Icons.{name}.png")
                ?? throw new System.InvalidOperationException($"Missing component icon: {name}");
            using Bitmap icon = new(stream); return Images[name] = new Bitmap(icon);
        }
    }
}
