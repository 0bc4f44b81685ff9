/*
 * Draws a three-button help tile on the Grasshopper canvas and runs each button's action. The
 * attributes class lays out a fixed 246×192 box and takes its hit rectangles from the same
 * `Button` geometry that drawing uses, so clicks line up with what is painted. It tracks which
 * button is hovered and, on a left click, queues `Act` on the canvas. `Act` opens one of two
 * links, or for the third button looks up the latest release with a 15-second limit, compares
 * versions and offers to open the release page. While that lookup runs, the component's `Checking`
 * flag greys out all buttons and blocks further clicks until `finally` clears it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class CommunityAppearance
{
    /// <summary>
    /// Buttons are inset 13 px on each side and start at Top+68, just under the divider at Top+59.
    /// Each one sits 37 px below the last, and the 31 px height leaves a 6 px gap. For example,
    /// index 2 spans Top+142 to Top+173, which is inside the 192 px tile.
    /// </summary>
    internal static RectangleF Button(RectangleF bounds, int index) =>
        new(bounds.Left + 13, bounds.Top + 68 + 37 * index, bounds.Width - 26, 31);

    internal static void Draw(Graphics graphics, RectangleF bounds, bool dark, bool selected,
        bool locked, bool checking, int hovered, Image? brandLogo = null)
    {
        // Each palette entry is a light/dark pair of hex digits without '#'. The `dark` flag picks
        // one, and the '#' is added so `ColorTranslator.FromHtml` can parse it.
        Color color(string light, string night) =>
            ColorTranslator.FromHtml("#" + (dark ? night : light));
        // The saved state is restored at the end so the antialiasing set here does not carry into
        // later canvas drawing.
        GraphicsState state = graphics.Save();
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        void rounded(RectangleF rectangle, Color fill, Color border, float radius,
            float width)
        {
            using GraphicsPath path = CustomVariableAppearance.Rounded(rectangle, radius);
            using SolidBrush brush = new(fill);
            using Pen pen = new(border, width);
            graphics.FillPath(brush, path);
            graphics.DrawPath(pen, path);
        }
        Color button = color("F8FBFC", "202D3D");
        Color accent = color("345F85", "99BFDC"), ink = color("15243D", "ECF3FC");
        Color line = color("BCD1D6", "42566D"), muted = color("577087", "A0B3C9");
        // The frame is painted first so the buttons drawn below land on top of the panel.
        Frame(graphics, bounds, dark, selected, "AltaVex HUB", brandLogo);
        using Font text = new("Consolas", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        using SolidBrush inkBrush = new(ink);
        using SolidBrush mutedBrush = new(muted);
        // Only the third label changes, reading "Checking..." while a lookup is in progress.
        string[] labels = ["Join Community", "Learn AltaVex",
            checking ? "Checking..." : "Check Update"];
        using StringFormat format = new()
        {
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap
        };
        for (int index = 0; index < 3; index++)
        {
            RectangleF rectangle = Button(bounds, index);
            // All three buttons are disabled together, either when the component is locked or
            // during a lookup. In that state the hover fill is suppressed and text and glyph use
            // the muted colour.
            bool disabled = locked || checking;
            rounded(rectangle, hovered == index && !disabled ? color("DCEAF5", "2E4361")
                : button, line, 7f, 1f);
            // The text box stops 44 px short of the right edge to leave room for the glyph, and
            // `NoWrap` keeps each label on one line.
            graphics.DrawString(labels[index], text, disabled ? mutedBrush : inkBrush,
                new RectangleF(rectangle.Left + 13, rectangle.Top,
                rectangle.Width - 44, rectangle.Height), format);
            using Pen arrow = new(disabled ? muted : accent, 1.4f)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            // Each glyph is centred 17 px in from the button's right edge, at half its height.
            float right = rectangle.Right - 17;
            float middle = rectangle.Top + rectangle.Height / 2f;
            // Index 0 draws a plus, index 1 a diagonal arrow with a corner head, and index 2 an
            // open arc with a hook.
            if (index == 0)
            {
                graphics.DrawLine(arrow, right - 4, middle, right + 4, middle);
                graphics.DrawLine(arrow, right, middle - 4, right, middle + 4);
            }
            else if (index == 1)
            {
                graphics.DrawLine(arrow, right - 4, middle + 4, right + 4, middle - 4);
                graphics.DrawLine(arrow, right - 2, middle - 4, right + 4, middle - 4);
                graphics.DrawLine(arrow, right + 4, middle - 4, right + 4, middle + 2);
            }
            else
            {
                graphics.DrawArc(arrow, right - 5, middle - 5, 10, 10, 35, 285);
                graphics.DrawLine(arrow, right + 4, middle - 4, right + 4, middle);
                graphics.DrawLine(arrow, right + 4, middle, right, middle);
            }
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// The tile frame shared by the help tiles: the rounded panel, the logo, the TELRETEC caption
    /// over the title, and the divider above the buttons.
    /// </summary>
    internal static void Frame(Graphics graphics, RectangleF bounds, bool dark, bool selected, string title, Image? brandLogo)
    {
        Color color(string light, string night) =>
            ColorTranslator.FromHtml("#" + (dark ? night : light));
        Color panel = color("EDF4FA", "171F29"), accent = color("345F85", "99BFDC");
        Color ink = color("15243D", "ECF3FC"), line = color("BCD1D6", "42566D"), muted = color("577087", "A0B3C9");
        // The panel is inset by 1.5 px so its outline, up to 2.5 px wide when selected, stays
        // within the bounds.
        using (GraphicsPath path = CustomVariableAppearance.Rounded(new RectangleF(bounds.Left + 1.5f, bounds.Top + 1.5f,
            bounds.Width - 3f, bounds.Height - 3f), 11f))
        using (SolidBrush brush = new(panel))
        using (Pen pen = new(accent, selected ? 2.5f : 1.7f))
        {
            graphics.FillPath(brush, path);
            graphics.DrawPath(pen, path);
        }
        RectangleF logoBounds = new(bounds.Left + 16f, bounds.Top + 19f, 25f, 25f);
        // When no logo is given, the caption and title still start at Left+53, so the logo area is
        // left empty.
        if (brandLogo is not null) graphics.DrawImage(brandLogo, logoBounds);
        using Font titleFont = new("Consolas", 10f, FontStyle.Bold, GraphicsUnit.Point);
        using Font header = new("Consolas", 6.5f, FontStyle.Bold, GraphicsUnit.Point);
        using SolidBrush inkBrush = new(ink);
        using SolidBrush mutedBrush = new(muted);
        graphics.DrawString("TELRETEC", header, mutedBrush, bounds.Left + 53, bounds.Top + 14);
        graphics.DrawString(title, titleFont, inkBrush, bounds.Left + 53, bounds.Top + 31);
        using Pen divider = new(line, 1);
        graphics.DrawLine(divider, bounds.Left + 13, bounds.Top + 59,
            bounds.Right - 13, bounds.Top + 59);
    }
}

public sealed class CommunityComponent : NexoComponent
{
    /// <summary>
    /// This is true only while the update lookup in `Act` is running; the attributes read it to
    /// disable the tile.
    /// </summary>
    internal bool Checking { get; private set; }

    /// <summary>
    /// The component has no inputs or outputs and an empty solve; all of its behaviour comes from
    /// tile clicks.
    /// </summary>
    public CommunityComponent()
        : base("AltaVex Community", "Community",
            "Open the TelreTec community, read the AltaVex guide, or check for a public release. No automatic downloads.",
            "AltaVex", "Help") { }

    public override Guid ComponentGuid => new("E91736FC-E114-4302-9F01-2285D49E51F6");
    protected override Bitmap Icon => ComponentIcons.Get("community");
    protected override void RegisterInputParams(global::Grasshopper.Kernel.GH_Component.GH_InputParamManager p) { }
    protected override void RegisterOutputParams(global::Grasshopper.Kernel.GH_Component.GH_OutputParamManager p) { }
    protected override void SolveInstance(IGH_DataAccess da) { }
    public override void CreateAttributes() => m_attributes = new CommunityAttributes(this);

    internal async void Act(int index)
    {
        // The guard stops a click from starting a second lookup or opening a link while the
        // component is locked or already checking.
        if (Locked || Checking) return;
        try
        {
            // Indices 0 and 1 open a link with the shell. The `return` still passes through
            // `finally`, which simply re-clears a flag that is already false.
            if (index < 2)
            {
                Process.Start(new ProcessStartInfo(ReleaseService.Https(index == 0
                    ? "https://community.example/newsletter.html"
                    : "https://docs.example/AltaVex/blob/main/Documents/05%20Operations/Brute%20Force%20Study.md")
                    .AbsoluteUri) { UseShellExecute = true });
                return;
            }
            // The flag is set and the display expired before the first await, so the tile redraws
            // disabled with "Checking..." while the request is pending.
            Checking = true;
            OnDisplayExpired(false);
            using HttpClient client = ReleaseService.CreateClient();
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
            // If the 15-second token fires, the cancellation is caught below and reported as a
            // timeout.
            DesktopRelease release = await ReleaseService.Latest(client, timeout.Token);
            Version current = typeof(CommunityComponent).Assembly.GetName().Version!;
            Version latest = new(release.Version.Major, release.Version.Minor,
                Math.Max(0, release.Version.Build), Math.Max(0, release.Version.Revision));
            // There are three outcomes: newer published, equal, or local build newer. Each leads
            // to the same prompt to open the release page.
            string message = latest > current
                ? $"Version {release.Version} is available."
                : latest == current ? "You have the latest published version."
                : "Your build is newer than the published release.";
            if (MessageBox.Show(global::Grasshopper.Instances.DocumentEditor,
                message + "\n\nOpen the release page?", "AltaVex Community",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(release.Page) { UseShellExecute = true });
        }
        catch (OperationCanceledException)
        {
            MessageBox.Show("The update check timed out. Please try again.", "AltaVex Community");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "AltaVex Community");
        }
        finally
        {
            // This always runs, after success, timeout or error, so the buttons are re-enabled and
            // the tile is redrawn.
            Checking = false;
            OnDisplayExpired(false);
        }
    }
}

internal sealed class CommunityAttributes : GH_ComponentAttributes
{
    private readonly RectangleF[] _buttons = new RectangleF[3];
    private int _hover = -1;
    public CommunityAttributes(CommunityComponent owner) : base(owner) { }

    protected override void Layout()
    {
        // The box is centred horizontally on the pivot with the pivot 26 px below its top. The
        // inner bounds match it, so no standard parameter area is reserved.
        Bounds = new RectangleF(Pivot.X - 123, Pivot.Y - 26, 246, 192);
        m_innerBounds = Bounds;
        // Hit rectangles are recomputed on every layout, so they follow the tile when it moves.
        for (int index = 0; index < 3; index++)
            _buttons[index] = CommunityAppearance.Button(Bounds, index);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        // Drawing happens only on the Objects channel. Dark mode is chosen when the standard
        // fill's brightness is below 0.45.
        if (channel != GH_CanvasChannel.Objects) return;
        CommunityAppearance.Draw(graphics, Bounds, GH_Skin.palette_normal_standard.Fill.GetBrightness() < .45,
            Selected, Owner.Locked, ((CommunityComponent)Owner).Checking, _hover,
            ComponentIcons.Get("logo"));
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // `FindIndex` gives -1 when the pointer is over no button, and the canvas is invalidated
        // only when the hovered index actually changes.
        int hover = Array.FindIndex(_buttons, button => button.Contains(e.CanvasLocation));
        if (_hover != hover) { _hover = hover; sender.Invalidate(); }
        return base.RespondToMouseMove(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        int index = Array.FindIndex(_buttons, button => button.Contains(e.CanvasLocation));
        // Only a left click on a button is handled here; anything else falls through to base
        // handling such as selecting or dragging.
        if (e.Button == System.Windows.Forms.MouseButtons.Left && index >= 0)
        {
            // `BeginInvoke` queues `Act` to run after this mouse handler returns, instead of
            // showing dialogs or awaiting inside the event.
            sender.BeginInvoke(() => ((CommunityComponent)Owner).Act(index));
            return GH_ObjectResponse.Handled;
        }
        return base.RespondToMouseDown(sender, e);
    }
}
