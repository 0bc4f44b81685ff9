/*
 * Adds a "Save viewport" button strip beneath the owning component's normal box on the canvas and
 * handles clicks on it through mouse capture. Layout grows the bounds and places the button, and
 * Render draws it. Pressing on the button starts a capture, moving the pointer tracks whether it
 * is still over the button, and releasing ends the capture. SaveViewport is called only if the
 * release lands on the button with the left mouse button while the owner still allows saving.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Drawing;
using Graphics = System.Drawing.Graphics;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed partial class ScreenshotAttributes : GH_ComponentAttributes
{
    private ScreenshotComponent owner;
    private RectangleF _button;
    private bool _captured, _pressed;

    public ScreenshotAttributes(ScreenshotComponent owner) : base(owner) => this.owner = owner;

    protected override void Layout()
    {
        base.Layout();
        // The base layout is grown by 28 units; the button is 22 high at Bottom - 26, which leaves
        // 4 units above it, 2 below it and 4 on each side.
        var bounds = Bounds; bounds.Height += 28; Bounds = bounds;
        _button = new RectangleF(bounds.X + 4, bounds.Bottom - 26, bounds.Width - 8, 22);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        // The button is drawn only in the Objects channel, on top of what the base already drew
        // there.
        if (channel != GH_CanvasChannel.Objects) return;
        var palette = _pressed ? GH_Palette.Black : GH_Palette.Normal;
        using var capsule = GH_Capsule.CreateTextCapsule(_button, _button, palette, "Save viewport", 2, 0);
        // Passing !owner.CanSave greys the button out whenever saving is not currently possible.
        capsule.Render(graphics, Selected, !owner.CanSave, false);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Any other button, a disabled owner or a click outside the button falls through to normal
        // component behaviour such as selecting or dragging.
        if (e.Button != System.Windows.Forms.MouseButtons.Left || !owner.CanSave || !_button.Contains(e.CanvasLocation))
            return base.RespondToMouseDown(sender, e);
        _captured = _pressed = true; sender.Refresh(); return GH_ObjectResponse.Capture;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseMove(sender, e);
        // While captured, moving off the button un-highlights it, and moving back on highlights it
        // again.
        _pressed = _button.Contains(e.CanvasLocation); sender.Refresh(); return GH_ObjectResponse.Handled;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseUp(sender, e);
        // CanSave is checked again here because it may have changed between the press and the
        // release.
        bool pressed = _pressed && e.Button == System.Windows.Forms.MouseButtons.Left && owner.CanSave;
        _captured = _pressed = false; sender.Refresh(); if (pressed) owner.SaveViewport(); return GH_ObjectResponse.Release;
    }
}
