// Stand-in for the host's document (Grasshopper.Kernel.GH_Document): holds objects, solves expired
// objects along their wires, schedules solutions on the UI thread and reads and writes definitions.
// Not the real host.
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ProcessStep { PreProcess, Process, PostProcess }
    public enum GH_PreviewMode { Disabled, Wireframe, Shaded }
    public enum GH_PreviewFilter { None, Selected }

    public sealed class GH_SolutionEventArgs(GH_Document document) : EventArgs
    {
        public GH_Document Document => document;
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportMeshes(IGH_PreviewArgs args);
        void DrawViewportWires(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewArgs
    {
        GH_Document Document { get; }
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        int DefaultCurveThickness { get; }
        System.Drawing.Color WireColour { get; }
        System.Drawing.Color WireColour_Selected { get; }
        DisplayMaterial ShadeMaterial { get; }
        DisplayMaterial ShadeMaterial_Selected { get; }
        MeshingParameters MeshingParameters { get; }
    }

    /// <summary>Keeps the names of the undo records objects push.</summary>
    public sealed class GH_UndoServer
    {
        private readonly List<string> _names = new();
        public IReadOnlyList<string> UndoNames => _names.AsReadOnly();
        /// <summary>
        /// Only the record's name is kept here and nothing can be undone or redone, unlike the
        /// host's undo server, which stores whole undo records that it can undo and redo.
        /// </summary>
        internal void PushUndoRecord(string name) => _names.Add(name);
    }

    public sealed class GH_Document : GH_ISerializable, IDisposable
    {
        public delegate void GH_ScheduleDelegate(GH_Document document);
        public delegate void SolutionEndEventHandler(object sender, GH_SolutionEventArgs e);

        private readonly List<IGH_DocumentObject> _objects = new();
        private readonly List<GH_ScheduleDelegate> _scheduled = new();
        private Timer _timer;
        private DateTime _due;
        private bool _disposed;

        public Guid DocumentID { get; } = Guid.NewGuid();
        public string FilePath { get; set; }
        public string DisplayName => string.IsNullOrEmpty(FilePath) ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public GH_UndoServer UndoServer { get; } = new();
        public bool Enabled { get; set; } = true;
        public GH_PreviewMode PreviewMode { get; set; } = GH_PreviewMode.Shaded;
        public GH_PreviewFilter PreviewFilter { get; set; } = GH_PreviewFilter.None;
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public BoundingBox PreviewBoundingBox => _objects.OfType<IGH_PreviewObject>().Where(o => !o.Hidden && o.IsPreviewCapable)
            .Aggregate(BoundingBox.Empty, (box, o) => BoundingBox.Union(box, o.ClippingBox));

        public event SolutionEndEventHandler SolutionEnd;
        internal event Action DisplayExpired;
        internal void OnDisplayExpired() => DisplayExpired?.Invoke();

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (_objects.Contains(obj)) return false;
            if (obj.Attributes is null) obj.CreateAttributes();
            _objects.Add(obj);
            ((GH_DocumentObject)obj).Document = this;
            obj.AddedToDocument(this);
            ExpireDownstream(obj);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            foreach (var other in _objects.OfType<GH_ActiveObject>())
                foreach (var input in other.InputParams.OfType<GH_Param>())
                    if (input.Sources.Any(source => ((GH_DocumentObject)source).TopLevelObject == obj))
                    {
                        var kept = input.Sources.Where(source => ((GH_DocumentObject)source).TopLevelObject != obj).ToArray();
                        input.RemoveAllSources();
                        foreach (var source in kept) input.AddSource(source);
                    }
            obj.RemovedFromDocument(this);
            ((GH_DocumentObject)obj).Document = null;
            if (update) NewSolution(false);
            return true;
        }

        private IEnumerable<IGH_Param> AllParams() => _objects.SelectMany(o => o switch
        {
            GH_Component component => component.Params.Input.Concat(component.Params.Output),
            IGH_Param param => [param],
            _ => Array.Empty<IGH_Param>()
        });

        /// <summary>Marks an object, and every object reading from it, as needing a new solution.</summary>
        internal void ExpireDownstream(IGH_DocumentObject top)
        {
            if (top is not GH_ActiveObject active) return;
            active.Phase = GH_SolutionPhase.Blank;
            foreach (var other in _objects.OfType<GH_ActiveObject>().Where(o => o.Phase != GH_SolutionPhase.Blank).ToArray())
                if (other.InputParams.Any(input => input.Sources.Any(source => ((GH_DocumentObject)source).TopLevelObject == top)))
                    ExpireDownstream(other);
        }

        /// <summary>Solves every expired object, sources first, then raises SolutionEnd.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (SolutionState == GH_ProcessStep.Process || !Enabled || _disposed) return;
            if (expireAllObjects) foreach (var active in _objects.OfType<GH_ActiveObject>()) active.Phase = GH_SolutionPhase.Blank;
            SolutionState = GH_ProcessStep.Process;
            try
            {
                foreach (var active in _objects.OfType<GH_ActiveObject>().ToArray()) Solve(active, new HashSet<GH_ActiveObject>());
            }
            finally { SolutionState = GH_ProcessStep.PostProcess; }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
            OnDisplayExpired();
        }

        private static void Solve(GH_ActiveObject active, HashSet<GH_ActiveObject> path)
        {
            if (active.Phase == GH_SolutionPhase.Computed || !path.Add(active)) return;
            foreach (var input in active.InputParams)
                foreach (var source in input.Sources)
                    if (((GH_DocumentObject)source).TopLevelObject is GH_ActiveObject upstream) Solve(upstream, path);
            active.ClearData();
            active.CollectData();
            active.ComputeData();
            active.Phase = GH_SolutionPhase.Computed;
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>After the delay, on the UI thread: runs the callbacks, then solves expired objects.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (_scheduled)
            {
                if (callback is not null) _scheduled.Add(callback);
                var due = DateTime.UtcNow.AddMilliseconds(delay);
                if (_timer is not null && due >= _due) return;
                _due = due;
                _timer?.Dispose();
                _timer = new Timer(_ => RhinoApp.InvokeOnUiThread(new Action(RunScheduled)), null, Math.Max(0, delay), Timeout.Infinite);
            }
        }

        private void RunScheduled()
        {
            GH_ScheduleDelegate[] callbacks;
            lock (_scheduled)
            {
                callbacks = _scheduled.ToArray();
                _scheduled.Clear();
                _timer?.Dispose();
                _timer = null;
            }
            if (_disposed) return;
            foreach (var callback in callbacks) callback(this);
            NewSolution(false);
        }

        /// <summary>
        /// Only a library list and each object's GUID, name and container are written here, unlike
        /// the host's document, which also writes chunks such as the document header and the
        /// definition properties.
        /// </summary>
        public bool Write(GH_IWriter writer)
        {
            var definition = writer;
            var libraries = definition.CreateChunk("GHALibraries");
            var assemblies = _objects.Select(o => o.GetType().Assembly).Distinct().ToArray();
            libraries.SetInt32("Count", assemblies.Length);
            for (int i = 0; i < assemblies.Length; i++)
            {
                var library = libraries.CreateChunk("Library", i);
                library.SetString("Name", assemblies[i].GetName().Name);
                library.SetString("Version", assemblies[i].GetName().Version?.ToString() ?? "");
                library.SetString("AssemblyFullName", assemblies[i].FullName);
            }
            var objects = definition.CreateChunk("DefinitionObjects");
            objects.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var chunk = objects.CreateChunk("Object", i);
                chunk.SetGuid("GUID", _objects[i].ComponentGuid);
                chunk.SetString("Name", _objects[i].Name);
                if (!_objects[i].Write(chunk.CreateChunk("Container"))) return false;
            }
            return true;
        }

        /// <summary>Creates each object by its ComponentGuid, reads it, then restores the wires between them.</summary>
        public bool Read(GH_IReader reader)
        {
            var objects = reader.FindChunk("DefinitionObjects");
            if (objects is null) return false;
            foreach (var chunk in objects.Chunks.Where(c => c.ArchiveName == "Object"))
            {
                var obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
                if (obj is null || chunk.FindChunk("Container") is not { } container) continue;
                obj.CreateAttributes();
                if (!obj.Read(container)) continue;
                _objects.Add(obj);
                ((GH_DocumentObject)obj).Document = this;
            }
            var parameters = AllParams().GroupBy(p => p.InstanceGuid).ToDictionary(g => g.Key, g => g.First());
            foreach (var param in AllParams().OfType<GH_Param>()) param.RestoreSources(parameters);
            foreach (var obj in _objects.ToArray()) obj.AddedToDocument(this);
            return true;
        }

        /// <summary>Closes the document: objects are told, and no scheduled solution runs any more.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            foreach (var obj in _objects.ToArray()) obj.DocumentContextChanged(this, GH_DocumentContext.Close);
            _disposed = true;
            lock (_scheduled) { _timer?.Dispose(); _timer = null; _scheduled.Clear(); }
        }
    }

    /// <summary>Opens a definition file into a new document.</summary>
    public sealed class GH_DocumentIO
    {
        public GH_Document Document { get; private set; }

        public bool Open(string path)
        {
            var archive = new GH_Archive();
            var document = new GH_Document { FilePath = Path.GetFullPath(path) };
            if (!archive.ReadFromFile(path) || !archive.ExtractObject(document, "Definition")) return false;
            Document = document;
            return true;
        }
    }
}
