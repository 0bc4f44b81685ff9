/*
 * Three study components register a slider variable, a numeric output or a mesh group with the
 * per-document StudyRuntime, and each emits a wrapped StudyPort for connector inputs. Every
 * SolveInstance first removes its own registration by InstanceGuid, so any early return leaves the
 * component unregistered. RemovedFromDocument does the same removal. The variable's numeric domain
 * comes from the live slider through ReadLiveDomain.
 */
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Telretec.AltaVex.Protocol;
using Rhino.Geometry;
using System.Drawing;
using System.IO.Compression;
using System.Xml.Linq;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class SliderVariableComponent : NexoComponent
{
    public SliderVariableComponent() : base("Nexo Variable", "NVar", "Register a native slider and its metadata.", "AltaVex", "Study") { }
    public override Guid ComponentGuid => new("340A8859-2289-4F80-973D-25CBB719CF58");
    protected override Bitmap Icon => ComponentIcons.Get("slider");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Slider", "Slider", "Connect one number slider directly.", GH_ParamAccess.item);
        p.AddTextParameter("Name", "Name", "Unique variable name. Empty uses the slider name.", GH_ParamAccess.item, "");
        p.AddTextParameter("Description", "Description", "What this variable changes.", GH_ParamAccess.item, "");
        p.AddTextParameter("Unit", "Unit", "Optional unit label.", GH_ParamAccess.item, "");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddNumberParameter("Value", "Value", "Current slider value.", GH_ParamAccess.item);
        p.AddGenericParameter("Variable", "Variable", "Connect to Connector Variables.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        double value = 0; string name = "", description = "", unit = "";
        StudyRuntime runtime = StudyRuntime.For(OnPingDocument());
        // Removing first means that a failure in this solution never leaves the previous
        // solution's registration behind.
        runtime.Remove(InstanceGuid);
        // Without a value the method returns silently, with no error message.
        if (!da.GetData(0, ref value)) return;
        da.GetData(1, ref name); da.GetData(2, ref description); da.GetData(3, ref unit);
        // Exactly one source is allowed, and it must be the slider object itself; a number routed
        // through another component is rejected.
        if (Params.Input[0].Sources.Count != 1 || Params.Input[0].Sources[0] is not GH_NumberSlider slider)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect one number slider directly."); return; }
        if (slider.IsExpression) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slider expressions are not supported."); return; }
        try
        {
            // The id is InstanceGuid as 32 hex digits without hyphens. A blank name falls back to
            // the slider nickname. The 0, 0 and 1 bounds and step are replaced by ReadLiveDomain.
            var fallback = new StudyVariable(InstanceGuid.ToString("N"), string.IsNullOrWhiteSpace(name) ? slider.NickName : name.Trim(), decimal.Zero, decimal.Zero, decimal.One, description.Trim(), unit.Trim(), "slider");
            runtime.Register(this, slider, ReadLiveDomain(slider, fallback));
        }
        catch (InvalidOperationException ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); return; }
        da.SetData(0, value);
        // The port carries whatever definition the runtime stored during Register above.
        da.SetData(1, new StudyPort(OnPingDocument().DocumentID, InstanceGuid, "Variable", string.IsNullOrWhiteSpace(name) ? slider.NickName : name.Trim(), runtime.VariableDefinition(InstanceGuid), value).Wrap());
    }

    /// <summary>
    /// Snaps the slider bounds inward onto its step grid. For example, Float with 2 places gives
    /// step 0.01, so minimum 0.123 becomes 0.13 and maximum 4.567 becomes 4.56.
    /// </summary>
    internal static StudyVariable ReadLiveDomain(GH_NumberSlider slider, StudyVariable metadata)
    {
        if (slider.IsExpression) throw new InvalidOperationException("Slider expressions are not supported.");
        GH_SliderAccuracy accuracy = slider.Slider.Type;
        // Integer accuracies use zero places, so the step stays 1.
        int places = accuracy == GH_SliderAccuracy.Float ? slider.Slider.DecimalPlaces : 0;
        decimal step = 1m;
        for (int i = 0; i < places; i++) step /= 10m;
        decimal minimum = decimal.Ceiling(slider.Slider.Minimum / step) * step, maximum = decimal.Floor(slider.Slider.Maximum / step) * step;
        // OddInteger with a range of 0 to 10 uses remainder 1: the minimum becomes ceil(-0.5)*2+1
        // = 1, the maximum becomes floor(4.5)*2+1 = 9, and the step is 2.
        if (accuracy is GH_SliderAccuracy.EvenInteger or GH_SliderAccuracy.OddInteger)
        {
            step = 2m;
            decimal remainder = accuracy == GH_SliderAccuracy.OddInteger ? 1m : 0m;
            minimum = decimal.Ceiling((minimum - remainder) / 2m) * 2m + remainder;
            maximum = decimal.Floor((maximum - remainder) / 2m) * 2m + remainder;
        }
        // An empty range can come from snapping: 0.125 to 0.128 at two places gives 0.13 to 0.12.
        if (step == 0 || maximum < minimum) throw new InvalidOperationException("The slider has no representable study values.");
        // Only the domain fields change; the name, description, unit and id come from metadata.
        return metadata with { Minimum = minimum, Maximum = maximum, Step = step };
    }

    public override void RemovedFromDocument(GH_Document doc) { StudyRuntime.For(doc).Remove(InstanceGuid); base.RemovedFromDocument(doc); }
}

public sealed class StudyOutputComponent : NexoComponent
{
    public StudyOutputComponent() : base("Nexo Output", "NOut", "Record one numeric study output.", "AltaVex", "Study") { }
    public override Guid ComponentGuid => new("7585F155-60DF-4924-8F8B-45B036DC96D2");
    protected override Bitmap Icon => ComponentIcons.Get("output");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Value", "Value", "One numeric output.", GH_ParamAccess.item);
        p.AddTextParameter("Name", "Name", "Unique output name.", GH_ParamAccess.item, "Result");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddNumberParameter("Value", "Value", "Output value.", GH_ParamAccess.item);
        p.AddGenericParameter("Output", "Output", "Connect to Connector Outputs.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string name = ""; double value = 0;
        StudyRuntime runtime = StudyRuntime.For(OnPingDocument());
        runtime.Remove(InstanceGuid);
        if (!da.GetData(0, ref value) || !da.GetData(1, ref name)) return;
        // DataCount counts items across the whole input tree, so a list or several branches
        // feeding Value is rejected.
        if (Params.Input[0].VolatileData.DataCount != 1)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This release records one scalar per Nexo Output."); return; }
        // NaN and infinities are rejected, along with blank names.
        if (string.IsNullOrWhiteSpace(name) || !double.IsFinite(value)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a name and finite numeric value."); return; }
        runtime.RegisterOutput(this, name.Trim(), value);
        // Output ports carry no variable definition, only the name and value.
        da.SetData(0, value); da.SetData(1, new StudyPort(OnPingDocument().DocumentID, InstanceGuid, "Output", name.Trim(), null, value).Wrap());
    }

    public override void RemovedFromDocument(GH_Document doc) { StudyRuntime.For(doc).Remove(InstanceGuid); base.RemovedFromDocument(doc); }
}

public sealed class StudyShapeComponent : NexoComponent
{
    public StudyShapeComponent() : base("Nexo Shape", "NShape", "Record meshes for the study web viewer.", "AltaVex", "Study") { }
    public override Guid ComponentGuid => new("2EF7CB97-C15F-4082-8BD6-D7F65F808CB6");
    protected override Bitmap Icon => ComponentIcons.Get("shape");

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddMeshParameter("Meshes", "Meshes", "Meshes to save for each case.", GH_ParamAccess.list);
        // Flattening merges all branches into one list, so one solution sees every mesh.
        p[0].DataMapping = GH_DataMapping.Flatten;
        p.AddTextParameter("Name", "Name", "Unique shape group name.", GH_ParamAccess.item, "Model");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("Shape", "Shape", "Connect to Connector Shapes.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var meshes = new List<Mesh>(); string name = "";
        StudyRuntime runtime = StudyRuntime.For(OnPingDocument());
        runtime.Remove(InstanceGuid);
        if (!da.GetDataList(0, meshes) || !da.GetData(1, ref name)) return;
        // A single invalid mesh rejects the whole group.
        if (string.IsNullOrWhiteSpace(name) || meshes.Any(m => !m.IsValid)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a name and valid meshes."); return; }
        // Each mesh gets the id "name/index", so a name of " Tower " yields "Tower/0" and
        // "Tower/1". Vertices become [x, y, z], triangle faces become three indices and quad faces
        // four.
        MeshData[] data = meshes.Select((m, i) => new MeshData($"{name.Trim()}/{i}", m.Vertices.Select(v => new double[] { v.X, v.Y, v.Z }).ToArray(), m.Faces.Select(f => f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }).ToArray())).ToArray();
        runtime.RegisterShape(this, name.Trim(), data);
        // Shape ports carry the mesh data with neither a definition nor a value.
        da.SetData(0, new StudyPort(OnPingDocument().DocumentID, InstanceGuid, "Shape", name.Trim(), null, null, data).Wrap());
    }

    public override void RemovedFromDocument(GH_Document doc) { StudyRuntime.For(doc).Remove(InstanceGuid); base.RemovedFromDocument(doc); }
}
