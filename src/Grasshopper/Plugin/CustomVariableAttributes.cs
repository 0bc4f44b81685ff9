/*
 * Adds a custom canvas look and mouse handling to the custom variable component. Layout widens the
 * capsule, adds a footer strip below it and stores the title, footer, rail and edit-button
 * rectangles. Render and the mouse handlers use those rectangles, so they are empty until Layout
 * has run. A left press on the edit rectangle opens the editor. A left press on the rail starts a
 * captured drag in which each move selects the index under the pointer until the button is
 * released, and a double-click on the title or footer also opens the editor.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed partial class CustomVariableAttributes : GH_ComponentAttributes
{
    /// <summary>
    /// Set by the constructor; every member below reads it without a null check.
    /// </summary>
    private CustomVariableComponent _component;
    /// <summary>
    /// Canvas-space rectangles rebuilt by each Layout pass: header area, value footer, the
    /// selection rail inside the footer and the edit button inside the footer.
    /// </summary>
    RectangleF _footer, _rail, _edit, _title;
    /// <summary>
    /// _dragging is true between a rail press and the next mouse-up; _selectionUndoRecorded makes a
    /// whole drag produce at most one undo record.
    /// </summary>
    bool _dragging, _selectionUndoRecorded;

    public CustomVariableAttributes(CustomVariableComponent owner) : base(owner) => _component = owner;

    protected override void Layout()
    {
        base.Layout();
        var b = Bounds;
        // Widen the capsule to the minimum width and shift the output terminals along with it.
        float extra = Math.Max(0, 230f - b.Width);
        foreach (var p in _component.Params.Output)
        {
            IGH_Attributes attributes = p.Attributes;
            attributes.Pivot = new PointF(attributes.Pivot.X + extra, attributes.Pivot.Y);
            var bounds = attributes.Bounds; bounds.Offset(extra, 0); attributes.Bounds = bounds;
        }
        b.Width += extra;
        // Leaves 106 units on the right of the header, so a 230-wide capsule gets a 124-wide title
        // area.
        _title = new RectangleF(b.Left + 12, b.Top + 6, b.Width - 106, b.Height - 10);
        _footer = new RectangleF(b.Left + 8, b.Bottom + 4, b.Width - 16, 88f);
        // Adds the 4-unit gap plus the 88-unit footer plus 6 units of margin below the original
        // body.
        b.Height += 98f;
        Bounds = b;
        _rail = CustomVariableAppearance.Rail(_footer);
        _edit = CustomVariableAppearance.EditButton(_footer);
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        // Only the Objects channel is custom drawn; wires and other channels use the default
        // rendering.
        if (channel != GH_CanvasChannel.Objects)
        {
            base.Render(canvas, graphics, channel);
            return;
        }
        // Draw the standard component capsule, then the header and the value footer.
        RenderComponentCapsule(canvas, graphics, true, false, false, true, true, false);
        var palette = CustomVariablePalette.ForBackground(GH_Skin.palette_normal_standard.Fill);
        // Fonts and brushes are created on every render and disposed by the using declarations
        // when Render returns.
        using var small = new Font("Segoe UI", 6.5f);
        using var title = new Font("Segoe UI", 9f, FontStyle.Bold);
        using var mutedBrush = new SolidBrush(palette.Muted);
        using var textBrush = new SolidBrush(palette.Text);
        using var trim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        graphics.DrawImage(ComponentIcons.Get("custom-variable"), new RectangleF(_title.Left, _title.Top + 3, 24, 24));
        var headerText = new RectangleF(_title.Left + 28, _title.Top, Math.Max(1, _title.Width - 28), _title.Height);
        graphics.DrawString("NEXO CUSTOM", small, mutedBrush, headerText, trim);
        graphics.DrawString(_component.VariableName, title, textBrush, new RectangleF(headerText.Left, _title.Top + 15, headerText.Width, 22), trim);
        CustomVariableAppearance.DrawFooter(graphics, _footer, _component.CurrentValue, _component.UnitText, _component.CurrentIndex, _component.ValueCount, _component.CanEdit, palette);
    }

    void Select(GH_CanvasMouseEvent e)
    {
        int previous = _component.CurrentIndex;
        // Undo is requested only until one selection in this drag has actually changed the index.
        // A press on the already selected value changes nothing, so the flag stays false and the
        // next real change still records.
        _component.Select(CustomVariableAppearance.IndexAt(e.CanvasX, _rail, _component.ValueCount), !_selectionUndoRecorded);
        if (_component.CurrentIndex != previous)
        {
            _selectionUndoRecorded = true;
        }
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // The edit button is tested before the rail, so a point inside both opens the editor. Both
        // tests also require CanEdit, so a locked or not-ready component falls through to the
        // default behaviour.
        if (e.Button == MouseButtons.Left && _edit.Contains(e.CanvasLocation) && _component.CanEdit)
        { _component.Edit(); sender.Refresh(); return GH_ObjectResponse.Handled; }
        if (e.Button == MouseButtons.Left && _rail.Contains(e.CanvasLocation) && _component.CanEdit)
        { _dragging = true; _selectionUndoRecorded = false; Select(e); return GH_ObjectResponse.Capture; }
        return base.RespondToMouseDown(sender, e);
    }
    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Refreshes on every move so the footer redraws the new selection immediately.
        if (_dragging) { Select(e); sender.Refresh(); return GH_ObjectResponse.Handled; }
        return base.RespondToMouseMove(sender, e);
    }
    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Release ends the capture started in RespondToMouseDown.
        if (_dragging) { _dragging = false; return GH_ObjectResponse.Release; }
        return base.RespondToMouseUp(sender, e);
    }
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if ((_footer.Contains(e.CanvasLocation) || _title.Contains(e.CanvasLocation)) && e.Button == MouseButtons.Left)
        { _component.Edit(); sender.Refresh(); return GH_ObjectResponse.Handled; }
        return base.RespondToMouseDoubleClick(sender, e);
    }
}
