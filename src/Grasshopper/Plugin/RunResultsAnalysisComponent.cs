/*
 * Grasshopper component that opens results analysis for a saved study, taken either from the
 * connected Results Folder input or from a dialog listing registered studies. SolveInstance
 * decides which mode applies and, in folder mode, validates the folder and stores it in _folder.
 * The custom attributes draw a button under the component whose label and enabled state come from
 * ActionLabel and CanRun, and releasing a left click on it calls OpenAnalysis. OpenAnalysis checks
 * again that the study has recorded cases before handing the folder to DesktopLauncher.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.Kernel.Attributes;
using GH_IO.Serialization;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class RunResultsAnalysisComponent : NexoComponent
{
    /// <summary>
    /// Holds the catalog's folder only after a successful solve in folder mode; null otherwise.
    /// </summary>
    private string? _folder;
    private bool _explicitInput;

    /// <summary>
    /// True when the component is unlocked and either no input is given (picker mode) or the
    /// supplied folder passed validation.
    /// </summary>
    internal bool CanRun => !Locked && (!_explicitInput || _folder != null);
    internal string ActionLabel => _explicitInput ? "Open analysis" : "Choose project…";

    public RunResultsAnalysisComponent()
        : base("Run Results Analysis", "Results Analysis",
            "Analyze results from a saved AltaVex study.", "AltaVex", "Connect") { }

    public override Guid ComponentGuid => new("C7096E72-47B5-4FFB-AD50-3EA41E36CC5B");
    /// <summary>
    /// After reading from a file the first input is made optional again, so the component keeps
    /// working with nothing connected whatever state was loaded.
    /// </summary>
    public override bool Read(GH_IReader reader)
    {
        bool result = base.Read(reader);
        if (Params.Input.Count > 0) Params.Input[0].Optional = true;
        return result;
    }
    protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("data-analysis");
    public override void CreateAttributes() => m_attributes = new RunResultsAnalysisAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Results Folder", "Results Folder",
            "Use this folder when supplied. With no input, choose from registered saved studies.",
            GH_ParamAccess.item);
        p[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) { }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Reset on every solve, so a failed validation leaves CanRun false in folder mode.
        _folder = null;
        string folder = "";
        da.GetData(0, ref folder);
        // A wired input counts as explicit even when its value is blank, which then fails below
        // with a warning instead of falling back to the picker.
        _explicitInput = Params.Input[0].Sources.Count > 0 || !string.IsNullOrWhiteSpace(folder);
        if (!_explicitInput) { Message = "Choose project"; return; }
        try
        {
            if (string.IsNullOrWhiteSpace(folder))
                throw new System.IO.InvalidDataException(
                    "Results Folder is connected but empty. Supply a study folder or disconnect it to choose a registered project.");
            // The stored folder is the catalog's Folder value, not the raw text, and the text is
            // trimmed before lookup.
            var saved = Telretec.AltaVex.Application.SavedStudyCatalog.Read(folder.Trim());
            if (saved.Recorded == 0) throw new System.IO.InvalidDataException("This study has no recorded cases to analyze yet.");
            _folder = saved.Folder;
            Message = "Ready";
        }
        catch (Exception ex) { Message = "Not ready"; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message); }
    }

    internal void OpenAnalysis()
    {
        if (!CanRun) return;
        try
        {
            // In picker mode the dialog is shown on each click; Cancel returns null and nothing
            // else happens.
            string? folder = _explicitInput ? _folder : ChooseProject();
            if (folder == null) return;
            // Recorded cases are checked again at click time, not only during the last solve.
            if (Telretec.AltaVex.Application.SavedStudyCatalog.Read(folder).Recorded == 0)
                throw new System.IO.InvalidDataException("This study has no recorded results.");
            DesktopLauncher.OpenAnalysis(folder);
            Message = "Opening analysis";
        }
        catch (Exception ex) { Message = "Open failed"; AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
        // Invalidates the canvas so the new Message and button state are drawn.
        global::Grasshopper.Instances.ActiveCanvas?.Invalidate();
    }

    /// <summary>
    /// Shows a modal list of registered studies and returns the Folder of the chosen one, or null
    /// on cancel or with no selection.
    /// </summary>
    private static string? ChooseProject()
    {
        var studies = ProjectLinks.List();
        using var dialog = new Form
        {
            Text = "Choose a AltaVex study", Width = 950, Height = 440,
            MinimumSize = new Size(640, 300), StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false
        };
        var list = new ListBox { Dock = DockStyle.Fill, DisplayMember = nameof(Telretec.AltaVex.Application.SavedStudyInfo.Label), HorizontalScrollbar = true };
        foreach (var item in studies) list.Items.Add(item);
        var note = new Label
        {
            Text = studies.Count == 0
                ? "No available registered studies. Connect Results Folder to analyze a saved study directly."
                : "Select a saved study. Partial and completed results can be analyzed.",
            Dock = DockStyle.Top, Height = 42, Padding = new Padding(10)
        };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var open = new Button { Text = "Explore Results", DialogResult = DialogResult.OK, AutoSize = true, Enabled = false };
        // Explore Results is enabled only while a study is selected; a double-click on a selected
        // study closes the dialog as OK.
        list.SelectedIndexChanged += (_, _) => open.Enabled = list.SelectedItem is Telretec.AltaVex.Application.SavedStudyInfo;
        list.DoubleClick += (_, _) =>
        {
            if (list.SelectedItem is not Telretec.AltaVex.Application.SavedStudyInfo) return;
            dialog.DialogResult = DialogResult.OK; dialog.Close();
        };
        footer.Controls.Add(cancel); footer.Controls.Add(open);
        dialog.Controls.Add(list); dialog.Controls.Add(note); dialog.Controls.Add(footer);
        // Enter triggers Explore Results and Escape triggers Cancel.
        dialog.AcceptButton = open; dialog.CancelButton = cancel;
        return dialog.ShowDialog() == DialogResult.OK
            && list.SelectedItem is Telretec.AltaVex.Application.SavedStudyInfo study
                ? study.Folder : null;
    }
}

internal sealed partial class RunResultsAnalysisAttributes : global::Grasshopper.Kernel.Attributes.GH_ComponentAttributes
{
    private RunResultsAnalysisComponent _component;
    private RectangleF _button;
    /// <summary>
    /// _captured records that a left press began on the button; _pressed tracks whether the pointer
    /// is over the button during that press.
    /// </summary>
    private bool _captured;
    private bool _pressed;

    public RunResultsAnalysisAttributes(RunResultsAnalysisComponent owner) : base(owner) => _component = owner;

    /// <summary>
    /// Adds 28 units to the component height and places a 22-high button 4 in from each side.
    /// Example: bounds 120 wide, bottom at 200 gives a button 112 wide from y 174 to 196.
    /// </summary>
    protected override void Layout()
    {
        base.Layout();
        RectangleF bounds = Bounds;
        bounds.Height += 28;
        Bounds = bounds;
        _button = new(bounds.X + 4, bounds.Bottom - 26, bounds.Width - 8, 22);
    }

    protected override void Render(GH_Canvas canvas, System.Drawing.Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects) return;
        using GH_Capsule button = GH_Capsule.CreateTextCapsule(_button, _button, GH_Palette.Normal, _component.ActionLabel, 2, 0);
        // The button is drawn disabled whenever CanRun is false.
        button.Render(graphics, Selected, !_component.CanRun, false);
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // Only a left press on an enabled button is taken; anything else goes to the default
        // handling.
        if (e.Button != System.Windows.Forms.MouseButtons.Left || !_component.CanRun || !_button.Contains(e.CanvasLocation))
            return base.RespondToMouseDown(sender, e);
        _captured = _pressed = true;
        sender.Refresh();
        return GH_ObjectResponse.Handled;
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseMove(sender, e);
        // Returning Capture keeps mouse events coming while dragging, and the pressed look follows
        // the pointer.
        _pressed = _button.Contains(e.CanvasLocation); sender.Refresh(); return GH_ObjectResponse.Capture;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_captured) return base.RespondToMouseUp(sender, e);
        // Fires only if the release is a left click over the button and CanRun still holds;
        // capture is cleared either way.
        bool fire = _pressed && e.Button == System.Windows.Forms.MouseButtons.Left && _component.CanRun;
        _captured = _pressed = false; sender.Refresh(); if (fire) _component.OpenAnalysis(); return GH_ObjectResponse.Release;
    }
}
