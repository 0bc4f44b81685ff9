// Stand-in for the host's object model (Grasshopper.Kernel): document objects, components,
// parameters and the data access a component's SolveInstance runs through. Not the real host.
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    /// <summary>
    /// This stub has only these four exposure levels, while Grasshopper's own GH_Exposure is a flag
    /// set with further levels.
    /// </summary>
    public enum GH_Exposure { hidden, primary, secondary, tertiary }
    public enum GH_SolutionPhase { Blank, Collecting, Computing, Computed, Failed }
    public enum GH_DocumentContext { None, Open, Loaded, Close, Unloaded }
    public enum GH_LoadingInstruction { Proceed, Abort }

    public interface IGH_DocumentObject : GH_ISerializable
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        void ExpireSolution(bool recompute);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
        bool AppendMenuItems(ToolStripDropDown menu);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IGH_Structure VolatileData { get; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        GH_ParamAccess Access { get; set; }
        string TypeName { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document Document;
        internal GH_DocumentObject Owner;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subcategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subcategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        internal GH_DocumentObject TopLevelObject => Owner ?? this;

        public abstract void CreateAttributes();
        public GH_Document OnPingDocument() => Document ?? Owner?.OnPingDocument();
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        /// <summary>Expires this object and everything downstream; recompute starts a new solution.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            var document = OnPingDocument();
            document?.ExpireDownstream(TopLevelObject);
            if (recompute) document?.NewSolution(false);
        }

        /// <summary>Asks the canvas to repaint this object.</summary>
        public void OnDisplayExpired(bool redraw) => OnPingDocument()?.OnDisplayExpired();
        public void RecordUndoEvent(string name) => OnPingDocument()?.UndoServer.PushUndoRecord(name);

        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            menu.Items.Add(new ToolStripLabel(NickName) { Font = new Font(menu.Font, FontStyle.Bold) });
            return true;
        }

        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            if (Attributes is { IsTopLevel: true } attributes)
            {
                var chunk = writer.CreateChunk("Attributes");
                chunk.SetDouble("PivotX", attributes.Pivot.X);
                chunk.SetDouble("PivotY", attributes.Pivot.Y);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.FindChunk("Attributes") is { } chunk)
            {
                if (Attributes is null) CreateAttributes();
                Attributes.Pivot = new PointF((float)chunk.GetDouble("PivotX"), (float)chunk.GetDouble("PivotY"));
            }
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        public GH_RuntimeMessageLevel RuntimeMessageLevel => _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!_messages.Contains((level, text))) _messages.Add((level, text));
        }

        public void ClearRuntimeMessages() => _messages.Clear();
        public virtual void ClearData() => ClearRuntimeMessages();
        public abstract void CollectData();
        public abstract void ComputeData();

        /// <summary>The parameters whose sources this object reads from.</summary>
        internal abstract IEnumerable<IGH_Param> InputParams { get; }

        public override bool Write(GH_IWriter writer)
        {
            if (Locked) writer.SetBoolean("Locked", true);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            bool locked = false;
            if (reader.TryGetBoolean("Locked", ref locked)) Locked = locked;
            return base.Read(reader);
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>A parameter: collects its sources' data (or its own persistent data) and converts it to its type.</summary>
    public abstract class GH_Param : GH_ActiveObject, IGH_Param
    {
        private readonly List<IGH_Param> _sources = new();
        private readonly List<Guid> _pendingSources = new();
        private readonly GH_Structure<IGH_Goo> _data = new();

        protected GH_Param(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IGH_Structure VolatileData => _data;
        public List<IGH_Goo> PersistentData { get; } = new();
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public GH_ParamAccess Access { get; set; }
        public virtual string TypeName => GetType().Name.Replace("Param_", "");
        internal override IEnumerable<IGH_Param> InputParams => [this];
        internal IReadOnlyList<IGH_Goo> Items => _data.Items;

        /// <summary>Converts an incoming value to this parameter's type, or null when it cannot.</summary>
        protected internal abstract IGH_Goo Convert(IGH_Goo value);

        public void AddSource(IGH_Param source)
        {
            if (_sources.Contains(source)) return;
            _sources.Add(source);
            ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            _sources.Clear();
            ExpireSolution(false);
        }

        public override void CreateAttributes() => m_attributes = new Attributes.GH_FloatingParamAttributes(this);
        public override void ClearData() { base.ClearData(); _data.Clear(); }
        internal void AddVolatile(IGH_Goo value) => _data.Append(value);

        public override void CollectData()
        {
            // Flatten and Graft are ignored here, so DataMapping has no effect on the collected
            // data, while Grasshopper applies it after collecting.
            var incoming = _sources.Count > 0 ? _sources.SelectMany(source => source.VolatileData.AllData(true)) : PersistentData;
            foreach (var value in incoming)
            {
                var converted = Convert(value);
                if (converted is null)
                    (TopLevelObject as GH_ActiveObject)?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Data conversion failed from {value.TypeName} to {TypeName}");
                else _data.Append(converted);
            }
        }

        public override void ComputeData() { }

        public override bool Write(GH_IWriter writer)
        {
            if (_sources.Count > 0) writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
            if (Optional) writer.SetBoolean("Optional", true);
            if (DataMapping != GH_DataMapping.None) writer.SetInt32("Mapping", (int)DataMapping);
            if (PersistentData.Count > 0)
            {
                var chunk = writer.CreateChunk("PersistentData");
                chunk.SetInt32("Count", PersistentData.Count);
                for (int i = 0; i < PersistentData.Count; i++)
                {
                    chunk.SetString("Type", i, PersistentData[i].TypeName);
                    chunk.SetString("Data", i, PersistentData[i].ToString());
                }
            }
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            _pendingSources.Clear();
            if (reader.ItemExists("SourceCount"))
                for (int i = 0; i < reader.GetInt32("SourceCount"); i++) _pendingSources.Add(reader.GetGuid("Source", i));
            bool optional = Optional;
            if (reader.TryGetBoolean("Optional", ref optional)) Optional = optional;
            if (reader.ItemExists("Mapping")) DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            if (reader.FindChunk("PersistentData") is { } chunk)
            {
                PersistentData.Clear();
                for (int i = 0; i < chunk.GetInt32("Count"); i++)
                {
                    string text = chunk.GetString("Data", i);
                    IGH_Goo value = chunk.GetString("Type", i) switch
                    {
                        "Number" => new GH_Number(double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)),
                        "Integer" => new GH_Integer(int.Parse(text, System.Globalization.CultureInfo.InvariantCulture)),
                        "Boolean" => new GH_Boolean(text == "True"),
                        _ => new GH_String(text)
                    };
                    PersistentData.Add(Convert(value) ?? value);
                }
            }
            return base.Read(reader);
        }

        /// <summary>Connects the sources read from an archive, once every object of the document exists.</summary>
        internal void RestoreSources(IReadOnlyDictionary<Guid, IGH_Param> parameters)
        {
            foreach (var id in _pendingSources)
                if (parameters.TryGetValue(id, out var source) && !_sources.Contains(source)) _sources.Add(source);
            _pendingSources.Clear();
        }
    }

    public sealed class Param_Number() : GH_Param("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0001");
        protected internal override IGH_Goo Convert(IGH_Goo value) => value.CastTo(out double number) ? new GH_Number(number) : null;
    }

    public sealed class Param_Integer() : GH_Param("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0002");
        protected internal override IGH_Goo Convert(IGH_Goo value) => value.CastTo(out int number) ? new GH_Integer(number) : null;
    }

    public sealed class Param_String() : GH_Param("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0003");
        protected internal override IGH_Goo Convert(IGH_Goo value) => new GH_String(value.ToString());
    }

    public sealed class Param_Boolean() : GH_Param("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0004");
        protected internal override IGH_Goo Convert(IGH_Goo value) => value.CastTo(out bool flag) ? new GH_Boolean(flag) : null;
    }

    public sealed class Param_GenericObject() : GH_Param("Generic Data", "Generic", "Contains a collection of generic data", "Params", "Primitive")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0005");
        protected internal override IGH_Goo Convert(IGH_Goo value) => value;
    }

    public sealed class Param_Mesh() : GH_Param("Mesh", "Mesh", "Contains a collection of polygon meshes", "Params", "Geometry")
    {
        public override Guid ComponentGuid => new("6A1E0D1B-6E20-4C52-8D0B-9F2D8C0A0006");
        protected internal override IGH_Goo Convert(IGH_Goo value) => value as GH_Mesh;
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new();
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public bool IsPreviewCapable => Params.Output.Any(p => p.VolatileData.AllData(true).Any(v => v is IGH_GeometricGoo));
        public Rhino.Geometry.BoundingBox ClippingBox => Params.Output.SelectMany(p => p.VolatileData.AllData(true)).OfType<IGH_GeometricGoo>()
            .Aggregate(Rhino.Geometry.BoundingBox.Empty, (box, goo) => Rhino.Geometry.BoundingBox.Union(box, goo.Boundingbox));
        internal override IEnumerable<IGH_Param> InputParams => Params.Input;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        /// <summary>
        /// Both draw methods have empty bodies in this stub, so nothing is drawn, while
        /// GH_Component in Grasshopper draws the preview of its geometry outputs in the Rhino
        /// viewports.
        /// </summary>
        public void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public void DrawViewportWires(IGH_PreviewArgs args) { }

        public override void CreateAttributes() => m_attributes = new Attributes.GH_ComponentAttributes(this);

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            // The stub's menu has the name label and this one toggle, then any additional items;
            // Grasshopper's component menu also has entries such as Preview and Bake.
            var locked = new ToolStripMenuItem("Disable") { Checked = Locked };
            locked.Click += (_, _) => { RecordUndoEvent(Locked ? "Enable" : "Disable"); Locked = !Locked; ExpireSolution(true); };
            menu.Items.Add(locked);
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in Params.Input.Concat(Params.Output)) param.ClearData();
        }

        public override void CollectData()
        {
            foreach (var param in Params.Input) param.CollectData();
        }

        /// <summary>Runs SolveInstance once per item of the longest item input; a missing required input skips the solve.</summary>
        public override void ComputeData()
        {
            if (Locked) return;
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileData.IsEmpty);
            if (missing is not null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }
            int iterations = Math.Max(1, Params.Input.Where(p => p.Access == GH_ParamAccess.item).Select(p => p.VolatileData.DataCount).DefaultIfEmpty(1).Max());
            for (int i = 0; i < iterations; i++)
            {
                try { SolveInstance(new DataAccess(this, i)); }
                catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message); }
            }
        }

        public override bool Write(GH_IWriter writer)
        {
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            for (int i = 0; i < Params.Input.Count; i++)
                if (reader.FindChunk("param_input", i) is { } chunk) Params.Input[i].Read(chunk);
            for (int i = 0; i < Params.Output.Count; i++)
                if (reader.FindChunk("param_output", i) is { } chunk) Params.Output[i].Read(chunk);
            return base.Read(reader);
        }

        public abstract class GH_ParamManager(GH_Component owner, List<IGH_Param> list)
        {
            public IGH_Param this[int index] => list[index];

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access, IGH_Goo persistent = null)
            {
                var param = (GH_Param)parameter;
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                param.Owner = owner;
                if (persistent is not null) param.PersistentData.Add(persistent);
                list.Add(param);
                return list.Count - 1;
            }
        }

        public sealed class GH_InputParamManager(GH_Component owner) : GH_ParamManager(owner, owner.Params.Input)
        {
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => AddParameter(new Param_Number(), name, nickname, description, access, new GH_Number(@default));
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => AddParameter(new Param_Integer(), name, nickname, description, access, new GH_Integer(@default));
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => AddParameter(new Param_String(), name, nickname, description, access, new GH_String(@default));
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => AddParameter(new Param_Boolean(), name, nickname, description, access, new GH_Boolean(@default));
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_GenericObject(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Mesh(), name, nickname, description, access);
        }

        public sealed class GH_OutputParamManager(GH_Component owner) : GH_ParamManager(owner, owner.Params.Output)
        {
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_String(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_GenericObject(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Mesh(), name, nickname, description, access);
        }

        /// <summary>Reads the current iteration's items (the last item repeats for shorter inputs) and appends outputs.</summary>
        private sealed class DataAccess(GH_Component component, int iteration) : IGH_DataAccess
        {
            public bool GetData<T>(int index, ref T destination)
            {
                var items = ((GH_Param)component.Params.Input[index]).Items;
                if (items.Count == 0) return false;
                if (!TryCast(items[Math.Min(iteration, items.Count - 1)], out T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                var items = ((GH_Param)component.Params.Input[index]).Items;
                if (items.Count == 0) return false;
                foreach (var item in items)
                    if (TryCast(item, out T value)) list.Add(value);
                return true;
            }

            public bool SetData(int index, object data)
            {
                var param = (GH_Param)component.Params.Output[index];
                IGH_Goo goo = data switch
                {
                    null => null,
                    IGH_Goo value => value,
                    double number => new GH_Number(number),
                    int number => new GH_Integer(number),
                    string text => new GH_String(text),
                    bool flag => new GH_Boolean(flag),
                    Rhino.Geometry.Mesh mesh => new GH_Mesh(mesh),
                    _ => new GH_ObjectWrapper(data)
                };
                if (goo is not null) param.AddVolatile(param.Convert(goo) ?? goo);
                return true;
            }

            private static bool TryCast<T>(IGH_Goo goo, out T value)
            {
                if (goo is T direct) { value = direct; return true; }
                return goo.CastTo(out value);
            }
        }
    }

    /// <summary>Describes a plug-in library; the component server sets Location when it loads the assembly.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
        public virtual string Version => "";
        public string Location { get; internal set; }
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
