/*
 * Lays out, paints and handles mouse input for the installer component's card. Layout sizes the
 * card from the owner's Failed flag and caches three button rectangles. Render hands those
 * rectangles and the owner's state to InstallerAppearance. The mouse handlers hit-test the same
 * rectangles to track hover and to trigger the owner's Act.
 */
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed partial class InstallerAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Typed owner hiding the base Owner property, so Failed, Busy, Status and Act need no casts.
    /// </summary>
    private new InstallerComponent Owner;
    private readonly RectangleF[] _buttons;
    /// <summary>
    /// Index of the hovered button, or -1 when the pointer is over none, as FindIndex returns.
    /// </summary>
    private int _hover;

    protected override void Layout()
    {
        base.Layout();
        var leftMargin = m_innerBounds.Left - Bounds.Left;
        var rightMargin = Bounds.Right - m_innerBounds.Right;
        // The card is at least 246 wide, and with the pivot 123 in it centres on the pivot at that
        // width. It grows from 286 to 370 tall after a failure to fit the third button and the
        // help line.
        Bounds = new RectangleF(Pivot.X - 123, Pivot.Y - 26,
            Math.Max(246, leftMargin + rightMargin + 40), Owner.Failed ? 370 : 286);
        var parameters = new RectangleF(Bounds.Left + leftMargin + 6, Bounds.Top + 69,
            Bounds.Width - leftMargin - rightMargin - 12, 58);
        LayoutInputParams(Owner, parameters);
        LayoutOutputParams(Owner, parameters);
        m_innerBounds = Bounds;
        for (var i = 0; i < 3; i++) _buttons[i] = InstallerAppearance.Button(Bounds, i);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        if (channel != GH_CanvasChannel.Objects)
        {
            base.Render(canvas, graphics, channel);
            return;
        }
        // Dark mode is inferred from the skin's normal fill, treating brightness below 0.45 as
        // dark.
        var dark = GH_Skin.palette_normal_standard.Fill.GetBrightness() < 0.45F;
        // Locked is shown as busy, which greys the labels and disables hover highlighting.
        InstallerAppearance.Draw(graphics, Bounds, _buttons, dark, Owner.Busy || Owner.Locked,
            Owner.Failed, Owner.Status, _hover, Selected, ComponentIcons.Get("logo"), Owner.DownloadFraction,
            "https://products.example/altavex");
        using var font = new Font("Consolas", 7.5F);
        using var text = new SolidBrush(ColorTranslator.FromHtml(dark ? "#A0B3C9" : "#577087"));
        using var left = new StringFormat { LineAlignment = StringAlignment.Center };
        using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
        // Grips and their names are drawn here because the base rendering is skipped on the
        // objects channel.
        foreach (IGH_Param input in Owner.Params.Input)
        {
            var grip = input.Attributes.InputGrip;
            GH_CapsuleRenderEngine.RenderInputGrip(graphics, canvas.Viewport.Zoom, grip, true);
            graphics.DrawString(input.Name, font, text, new RectangleF(grip.X + 8, grip.Y - 10, 65, 20), left);
        }
        foreach (IGH_Param output in Owner.Params.Output)
        {
            var grip = output.Attributes.OutputGrip;
            GH_CapsuleRenderEngine.RenderOutputGrip(graphics, canvas.Viewport.Zoom, grip, true);
            graphics.DrawString(output.Name, font, text, new RectangleF(grip.X - 112, grip.Y - 10, 104, 20), right);
        }
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        var hover = Array.FindIndex(_buttons, b => b.Contains(e.CanvasLocation));
        // Repaints only when the hovered index changes, not on every mouse move.
        if (_hover != hover)
        {
            _hover = hover;
            ((Control)sender).Invalidate();
        }
        return base.RespondToMouseMove(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        var index = Array.FindIndex(_buttons, b => b.Contains(e.CanvasLocation));
        // Index 2 is accepted only after a failure, matching its hidden state otherwise.
        // BeginInvoke runs Act after this event returns, and returning Handled keeps the base
        // handler from seeing the click.
        if (e.Button == System.Windows.Forms.MouseButtons.Left && index >= 0 && (index < 2 || Owner.Failed))
        {
            ((Control)sender).BeginInvoke(() => Owner.Act(index));
            return GH_ObjectResponse.Handled;
        }
        return base.RespondToMouseDown(sender, e);
    }
}
