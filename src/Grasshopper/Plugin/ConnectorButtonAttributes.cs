/*
 * Extends the standard component box with a 28 px strip that holds a push button. Rendering first
 * draws the base component. In the normal state during a study it repaints the body in running
 * colours; with an error or warning it repaints it in the status palette. Last it draws the
 * button, whose label reflects `CanOpen` and the "Disabled" message. The mouse handlers form a
 * press, capture, release cycle, and `OpenDesktop` is called only when the left button is released
 * over the button while it is still enabled.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed class ConnectorButtonAttributes : GH_ComponentAttributes
{
    private static readonly GH_PaletteStyle RunningStyle = new(
        Color.FromArgb(153, 191, 220), Color.FromArgb(52, 95, 133),
        Color.FromArgb(34, 34, 34));
    private static readonly GH_PaletteStyle PressedStyle = new(
        Color.FromArgb(52, 95, 133), Color.FromArgb(34, 34, 34), Color.White);
    private RectangleF _button;
    private bool _captured, _pressed;

    public ConnectorButtonAttributes(ConnectorComponent owner) : base(owner) { }

    protected override void Layout()
    {
        base.Layout();
        RectangleF bounds = Bounds;
        // The button is 22 px tall and spans from Bottom-26 to Bottom-4, which leaves 2 px above
        // it in the added strip and 4 px below.
        bounds.Height += 28;
        Bounds = bounds;
        _button = new RectangleF(bounds.X + 4, bounds.Bottom - 26, bounds.Width - 8, 22);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics,
        GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects) return;

        ConnectorComponent owner = (ConnectorComponent)Owner;
        // Error takes priority over warning, and any other message level counts as normal.
        GH_Palette palette = owner.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error
            ? GH_Palette.Error
            : owner.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning
                ? GH_Palette.Warning : GH_Palette.Normal;
        // The running look is shown only when there is no error or warning, since a status colour
        // overrides it.
        bool running = owner.IsStudyRunning && palette == GH_Palette.Normal;
        if (running)
        {
            using GH_Capsule source = GH_Capsule.CreateCapsule(Bounds, GH_Palette.Normal, 2, 0);
            source.Render(graphics, RunningStyle);
            using GraphicsPath cutout = new();
            RectangleF cutoutBounds = Bounds;
            cutoutBounds.Inflate(-1, -1);
            const float corner = 4;
            cutout.AddArc(cutoutBounds.Left, cutoutBounds.Top, corner, corner, 180, 90);
            cutout.AddArc(cutoutBounds.Right - corner, cutoutBounds.Top, corner, corner, 270, 90);
            cutout.AddArc(cutoutBounds.Right - corner, cutoutBounds.Bottom - corner,
                corner, corner, 0, 90);
            cutout.AddArc(cutoutBounds.Left, cutoutBounds.Bottom - corner,
                corner, corner, 90, 90);
            cutout.CloseFigure();
            using SolidBrush cleanBody = new(RunningStyle.Fill);
            graphics.FillPath(cleanBody, cutout);
            RenderComponentCapsule(canvas, graphics, false, true, false, true, true, false);
        }

        if (palette != GH_Palette.Normal)
        {
            using GH_Capsule status = GH_Capsule.CreateCapsule(Bounds, palette, 2, 0);
            status.Render(graphics, palette == GH_Palette.Error
                ? GH_Skin.palette_error_standard : GH_Skin.palette_warning_standard);
            RenderComponentCapsule(canvas, graphics, false, true, false, true, true, false);
        }
        // The "Disabled" message overrides both of the `CanOpen` labels.
        string label = owner.CanOpen ? "Open AltaVex" : "Complete inputs first";
        if (owner.Message == "Disabled") label = "Connector disabled";
        RectangleF pressedButton = _button;
        // While pressed, the text box is shifted down 1 px against the fixed button box to give a
        // pressed look.
        if (_pressed) pressedButton.Offset(0, 1);
        using GH_Capsule capsule = GH_Capsule.CreateTextCapsule(
            _button, pressedButton, palette, label, 2, 0);
        // Style priority is pressed, then running, then the normal look (greyed when locked or not
        // openable), then error or warning.
        if (_pressed) capsule.Render(graphics, PressedStyle);
        else if (running) capsule.Render(graphics, RunningStyle);
        else if (palette == GH_Palette.Normal)
            capsule.Render(graphics, Selected, Owner.Locked || !owner.CanOpen, false);
        else capsule.Render(graphics, palette == GH_Palette.Error
            ? GH_Skin.palette_error_standard : GH_Skin.palette_warning_standard);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender,
        GH_CanvasMouseEvent e)
    {
        // A press starts only for a left click inside the button while it can open and is
        // unlocked; otherwise base handling applies.
        if (e.Button != MouseButtons.Left || !((ConnectorComponent)Owner).CanOpen ||
            Owner.Locked || !_button.Contains(e.CanvasLocation))
            return base.RespondToMouseDown(sender, e);
        _captured = _pressed = true;
        sender.Refresh();
        // Capturing sends the following move and up events here even when the pointer leaves the
        // component.
        return GH_ObjectResponse.Capture;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender,
        GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseMove(sender, e);
        // The pressed look follows the pointer, turning off when it leaves the button and back on
        // when it returns.
        _pressed = _button.Contains(e.CanvasLocation) && ((ConnectorComponent)Owner).CanOpen && !Owner.Locked;
        sender.Refresh();
        return GH_ObjectResponse.Handled;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender,
        GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseUp(sender, e);
        // A click counts only if the release is a left button inside the button and the button is
        // still enabled at that moment.
        bool clicked = e.Button == MouseButtons.Left && _button.Contains(e.CanvasLocation) &&
            ((ConnectorComponent)Owner).CanOpen && !Owner.Locked;
        // Capture state is cleared and the canvas refreshed before `OpenDesktop`, so the button
        // redraws unpressed before the action runs.
        _captured = _pressed = false;
        sender.Refresh();
        if (clicked) ((ConnectorComponent)Owner).OpenDesktop();
        return GH_ObjectResponse.Release;
    }
}
