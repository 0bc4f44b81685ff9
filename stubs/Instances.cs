// Stand-in for the host's servers (Grasshopper.Instances): loads plug-in assemblies as the host
// does, emits objects by ComponentGuid, keeps open documents, and the editor window with its
// canvas. Not the real host.
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
        public static GH_DocumentServer DocumentServer { get; } = new();
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas => DocumentEditor?.Canvas;
    }
}

namespace Grasshopper.Kernel
{
    public sealed class GH_ComponentServer
    {
        private readonly Dictionary<Guid, Type> _objects = new();
        private readonly Dictionary<Assembly, GH_AssemblyInfo> _libraries = new();
        private readonly Dictionary<string, Bitmap> _icons = new();
        private readonly Dictionary<string, string> _shortNames = new();

        internal GH_ComponentServer() => Register(typeof(GH_ComponentServer).Assembly, new HostInfo());

        public void AddCategoryIcon(string category, Bitmap icon) => _icons[category] = icon;
        public void AddCategoryShortName(string category, string shortName) => _shortNames[category] = shortName;
        public Bitmap GetCategoryIcon(string category) => _icons.TryGetValue(category, out var icon) ? icon : null;
        public string GetCategoryShortName(string category) => _shortNames.TryGetValue(category, out var name) ? name : category;

        /// <summary>Loads a plug-in: its priority classes run first, then its info and object types are registered.</summary>
        public bool LoadAssembly(Assembly assembly)
        {
            if (_libraries.ContainsKey(assembly)) return true;
            foreach (var type in Types(assembly).Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
                if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) return false;
            var infoType = Types(assembly).FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t));
            Register(assembly, infoType is null ? new HostInfo() : (GH_AssemblyInfo)Activator.CreateInstance(infoType));
            return true;
        }

        public IGH_DocumentObject EmitObject(Guid componentGuid) =>
            _objects.TryGetValue(componentGuid, out var type) ? (IGH_DocumentObject)Activator.CreateInstance(type) : null;

        public GH_AssemblyInfo FindAssemblyByObject(Guid componentGuid) =>
            _objects.TryGetValue(componentGuid, out var type) && _libraries.TryGetValue(type.Assembly, out var info) ? info : null;

        public GH_AssemblyInfo FindAssemblyByObject(IGH_DocumentObject obj) => FindAssemblyByObject(obj.ComponentGuid);

        private void Register(Assembly assembly, GH_AssemblyInfo info)
        {
            info.Location = assembly.Location;
            _libraries[assembly] = info;
            foreach (var type in Types(assembly).Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) is not null))
                _objects[((IGH_DocumentObject)Activator.CreateInstance(type)).ComponentGuid] = type;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).ToArray(); }
            return types.Where(t => t is { IsAbstract: false, IsPublic: true } || t.IsNestedPublic && !t.IsAbstract);
        }

        private sealed class HostInfo : GH_AssemblyInfo
        {
            public override string Name => "Grasshopper";
        }
    }

    public sealed class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new();
        public int DocumentCount => _documents.Count;
        public IReadOnlyList<GH_Document> Documents => _documents.AsReadOnly();
        public void AddDocument(GH_Document document) { if (!_documents.Contains(document)) _documents.Add(document); }

        /// <summary>Closes the document.</summary>
        public void RemoveDocument(GH_Document document)
        {
            if (_documents.Remove(document)) document.Dispose();
        }
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window: a canvas showing one document at a time.</summary>
    public sealed class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1500, 900);
            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(Canvas);
            Instances.DocumentEditor = this;
            HandleCreated += (_, _) => Rhino.UiThread.Attach(this);
            HandleDestroyed += (_, _) => Rhino.UiThread.Detach(this);
        }

        public GH_Canvas Canvas { get; }

        /// <summary>Opens a definition into a new document in place of the shown one, and solves it.</summary>
        public bool ScriptAccess_OpenDocument(string filename)
        {
            var io = new GH_DocumentIO();
            if (!io.Open(filename)) return false;
            if (Canvas.Document is { } shown) Instances.DocumentServer.RemoveDocument(shown);
            Instances.DocumentServer.AddDocument(io.Document);
            Canvas.Document = io.Document;
            Text = "Grasshopper - " + io.Document.DisplayName;
            io.Document.NewSolution(true);
            return true;
        }
    }
}
