/*
 * Grasshopper component that validates one response definition, registers it with the document's
 * runtime under this component's instance GUID, records the current value under its key, and
 * passes the value straight through. Value, Key and Name are required; the other inputs fall back
 * to their defaults. Removing the component from a document unregisters its response.
 */
using Grasshopper.Kernel;
using Telretec.AltaVex.Domain;
using System.Drawing;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class ResponseDefinitionComponent : NexoComponent
{
    public ResponseDefinitionComponent()
        : base("Nexo Response", "NResp", "Register an objective, constraint violation, or reported response.", "AltaVex", "Define") { }

    public override Guid ComponentGuid => new("51FC1CB1-A654-43C4-8B75-818FA16EA5DC");
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar panels.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    protected override Bitmap Icon => null;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Value", "Value", "Evaluated numeric response.", GH_ParamAccess.item);
        p.AddTextParameter("Key", "Key", "Stable machine-readable response key.", GH_ParamAccess.item, "f1");
        p.AddTextParameter("Name", "Name", "Human-readable response name.", GH_ParamAccess.item, "Objective");
        p.AddTextParameter("Role", "Role", "Objective, Constraint, or Report.", GH_ParamAccess.item, "Objective");
        p.AddTextParameter("Direction", "Direction", "Minimize, Maximize, or Target.", GH_ParamAccess.item, "Minimize");
        p.AddNumberParameter("Target", "Target", "Target value when Direction is Target.", GH_ParamAccess.item, 0.0);
        p.AddTextParameter("Relation", "Relation", "Constraint relation: <=, >=, or ==.", GH_ParamAccess.item, "<=");
        p.AddNumberParameter("Threshold", "Threshold", "Constraint boundary.", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("Tolerance", "Tolerance", "Allowed numerical tolerance for a constraint.", GH_ParamAccess.item, 0.0);
        p.AddTextParameter("Unit", "Unit", "Optional unit symbol.", GH_ParamAccess.item, string.Empty);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddNumberParameter("Value", "Value", "Pass-through response value.", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These locals repeat the input defaults and keep those values whenever an optional
        // GetData call fails.
        var value = 0.0; string key = "f1", name = "Objective", role = "Objective", direction = "Minimize", relation = "<="; var target = 0.0; var threshold = 0.0; var tolerance = 0.0; string unit = string.Empty;
        // A missing Value, Key or Name ends the solve with no registration, capture or output.
        if (!da.GetData(0, ref value) || !da.GetData(1, ref key) || !da.GetData(2, ref name)) return;
        da.GetData(3, ref role); da.GetData(4, ref direction); da.GetData(5, ref target);
        da.GetData(6, ref relation); da.GetData(7, ref threshold); da.GetData(8, ref tolerance); da.GetData(9, ref unit);
        // Direction is parsed case-insensitively for every role, so "maximize" passes, and an
        // unknown direction is an error even for a Constraint or Report.
        if (!Enum.TryParse<ObjectiveDirection>(direction, true, out var objectiveDirection))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Unknown objective direction '{direction}'."); return; }
        var doc = OnPingDocument(); if (doc is null) return;
        var runtime = DocumentRuntimeRegistry.For(doc);
        // The role is trimmed but keeps its casing, so " constraint " is registered as
        // "constraint"; every later role test ignores case.
        var normalizedRole = role.Trim();
        if (!new[] { "objective", "constraint", "report" }.Contains(normalizedRole, StringComparer.OrdinalIgnoreCase))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Unknown response role '{role}'.");
            return;
        }
        // Only constraints check the relation, and the match is exact with no trimming, so "<= "
        // is rejected.
        if (normalizedRole.Equals("constraint", StringComparison.OrdinalIgnoreCase) &&
            relation is not ("<=" or ">=" or "=="))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Constraint relation must be <=, >=, or ==."); return; }
        if (tolerance < 0)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance cannot be negative."); return; }
        // Target is passed only for the Target direction, and relation and threshold only for
        // constraints; otherwise they are null. The key is trimmed here and in CaptureResponse so
        // both calls use the same key.
        runtime.RegisterResponse(new(key.Trim(), name.Trim(), normalizedRole, objectiveDirection,
            objectiveDirection == ObjectiveDirection.Target ? target : null,
            normalizedRole.Equals("constraint", StringComparison.OrdinalIgnoreCase) ? relation : null,
            normalizedRole.Equals("constraint", StringComparison.OrdinalIgnoreCase) ? threshold : null,
            tolerance, unit, InstanceGuid));
        runtime.CaptureResponse(key.Trim(), value);
        da.SetData(0, value);
        // Shows the raw role text, untrimmed and in its original casing.
        Message = role;
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Unregistered by instance GUID, the same identity given at registration.
        DocumentRuntimeRegistry.For(document).UnregisterResponse(InstanceGuid);
        base.RemovedFromDocument(document);
    }
}
