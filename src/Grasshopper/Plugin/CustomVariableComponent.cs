/*
 * Holds an ordered list of decimal values with one selected index and exposes them as a study
 * variable with no inputs. Each solve registers the current definition with the document's
 * StudyRuntime, then outputs the selected value as a number and as a wrapped StudyPort. The
 * selection changes through Select from the canvas rail or through SetCandidate, and the list
 * itself changes through the modal editor in Edit. Select and Edit do nothing unless CanEdit
 * holds. The list, index, name, description and unit persist through Write and Read, and removal
 * from a document unregisters the instance.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Telretec.AltaVex.Protocol;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class CustomVariableComponent : NexoComponent
{
    int _index;
    /// <summary>
    /// CurrentValue indexes this array directly and Definition takes its Min and Max, which throw
    /// on an empty sequence. So _index must stay below the length and the array must not be empty;
    /// the default selects 0.3.
    /// </summary>
    decimal[] _values = { 0.3m, 0.5m, 0.8m };
    string _name = "Custom variable", _description = "", _unit = "";

    public CustomVariableComponent()
        : base("Nexo Custom Variable", "NCVar", "An ordered list of actual study values. Double-click to edit.", "AltaVex", "Study") { }
    public override Guid ComponentGuid => new("9815C8AD-6499-4A65-970E-9973DB8875DD");
    protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("custom-variable");
    internal decimal CurrentValue => _values[_index];
    internal int ValueCount => _values.Length;
    internal int CurrentIndex => _index;
    internal string VariableName => _name;
    internal string UnitText => _unit;
    /// <summary>
    /// Built anew on each access. The id is the instance GUID as 32 hex digits without hyphens, and
    /// the range comes from the list, so {0.3, 0.5, 0.8} gives 0.3 to 0.8.
    /// </summary>
    internal StudyVariable Definition => new(InstanceGuid.ToString("N"), _name, _values.Min(), _values.Max(), 1, _description, _unit, "custom", _values);

    public override void CreateAttributes() => m_attributes = new CustomVariableAttributes(this);
    protected override void RegisterInputParams(GH_InputParamManager p) {}
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddNumberParameter("Value", "Value", "Selected actual value.", GH_ParamAccess.item);
        p.AddGenericParameter("Variable", "Variable", "Connect to Connector Variables.", GH_ParamAccess.item);
    }
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Re-registering on every solve lets edits and selections reach the runtime once they
        // expire the solution.
        StudyRuntime.For(OnPingDocument()).RegisterCustom(this, Definition);
        da.SetData(0, (double)CurrentValue);
        da.SetData(1, new StudyPort(OnPingDocument().DocumentID, InstanceGuid, "Variable", _name, Definition, (double)CurrentValue).Wrap());
    }
    internal void SetCandidate(decimal value)
    {
        // An unknown value throws before _index changes. False is passed to ExpireSolution, so
        // unlike Select and Edit no new solution is scheduled here.
        int index = Array.IndexOf(_values, value);
        if (index < 0) throw new InvalidDataException("The custom value is outside its list.");
        _index = index;
        ExpireSolution(false);
    }
    /// <summary>
    /// Requires an unlocked component that sits in a document whose runtime state is "Ready".
    /// </summary>
    internal bool CanEdit => !Locked && OnPingDocument() is {} document && StudyRuntime.For(document).State == "Ready";
    internal void Select(int index, bool recordUndo = true)
    {
        if (!CanEdit) return;
        // Out-of-range requests are clamped, so with three values 7 becomes 2 and -1 becomes 0. An
        // unchanged index returns without an undo record or a recompute.
        index = Math.Clamp(index, 0, _values.Length - 1);
        if (index == _index) return;
        // Recorded before _index changes, so the undo snapshot holds the old selection.
        if (recordUndo) RecordUndoEvent("Select custom value");
        _index = index;
        ExpireSolution(true);
    }
    internal void Edit()
    {
        if (!CanEdit) return;
        using var editor = new CustomVariableEditor(new CustomVariableSettings(_name, _description, _unit, _values), CustomVariablePalette.ForBackground(GH_Skin.palette_normal_standard.Fill), () => CanEdit);
        var owner = Instances.ActiveCanvas?.FindForm();
        var confirmed = owner == null ? editor.ShowDialog() : editor.ShowDialog(owner);
        // CanEdit is checked again because the document can change while the modal dialog is open.
        if (confirmed != DialogResult.OK || editor.Result is not {} value || !CanEdit) return;

        decimal current = CurrentValue;
        RecordUndoEvent("Edit custom variable");
        _values = value.Values;
        // Keeps the same value selected if it survived the edit. From 0.5 to {0.1, 0.5} gives
        // index 1; if 0.5 is gone, IndexOf returns -1 and the index becomes 0.
        _index = Math.Max(0, Array.IndexOf(_values, current));
        _name = value.Name;
        _description = value.Description;
        _unit = value.Unit;
        // Makes the attributes rerun Layout so the header and footer rectangles match the new
        // settings.
        Attributes.ExpireLayout();
        ExpireSolution(true);
    }
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetString("NexoValues", JsonSerializer.Serialize(_values));
        writer.SetInt32("NexoIndex", _index);
        writer.SetString("NexoName", _name);
        writer.SetString("NexoDescription", _description);
        writer.SetString("NexoUnit", _unit);
        return base.Write(writer);
    }
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // Files without these keys keep the defaults and go straight to base.Read.
        if (reader.ItemExists("NexoValues"))
        {
            var read = JsonSerializer.Deserialize<decimal[]>(reader.GetString("NexoValues"));
            // A null, empty or duplicate-containing list returns false before any field is
            // assigned, and base.Read is then skipped.
            if (read is not { Length: > 0 } || read.Distinct().Count() != read.Length) return false;
            _values = read;
            // Clamps a stored index that no longer fits the list read just above.
            _index = Math.Clamp(reader.GetInt32("NexoIndex"), 0, _values.Length - 1);
            _name = reader.GetString("NexoName");
            _description = reader.GetString("NexoDescription");
            _unit = reader.GetString("NexoUnit");
        }
        return base.Read(reader);
    }
    public override void RemovedFromDocument(GH_Document doc)
    {
        // Unregisters from the document's runtime before the base removal runs.
        StudyRuntime.For(doc).Remove(InstanceGuid);
        base.RemovedFromDocument(doc);
    }
}
