using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>
/// Collects the study components wired into it, configures the document's study from them, serves
/// the document over the named pipe and opens the desktop program.
/// </summary>
public sealed class ConnectorComponent : NexoComponent
{
    private StudyProjectLink? _project;
    private string _appPath = "";
    private bool _configured;

    public ConnectorComponent()
        : base("Nexo Connector", "Connector", "Serve the connected study to AltaVex and open the desktop program.", "AltaVex", "Connect") { }

    public override Guid ComponentGuid => new("DB1F4918-293B-4D27-B35F-09AE7AF67112");
    protected override Bitmap Icon => ComponentIcons.Get("connector");
    internal string ExternalRevision { get; private set; } = "";
    /// <summary>
    /// True once the connected descriptors form a valid study configuration.
    /// </summary>
    internal bool CanOpen => _configured;
    internal bool IsStudyRunning => OnPingDocument() is { } document && StudyRuntime.For(document).State == "Running";

    /// <summary>
    /// The linked study folder. It is kept in the definition and, per component and document, in
    /// the project links; a folder that is gone is looked for near the Rhino document.
    /// </summary>
    internal StudyProjectLink? Project
    {
        get
        {
            _project ??= ProjectLinks.Read(InstanceGuid, DocumentKey);
            if (_project is not null && !Directory.Exists(_project.Folder) &&
                StudyPaths.FindPortable(RhinoDoc.ActiveDoc?.Path, _project.ProjectId) is { } found) _project = found;
            return _project;
        }
    }

    private string DocumentKey => OnPingDocument() is not { } document ? ""
        : string.IsNullOrEmpty(document.FilePath) ? document.DocumentID.ToString("N") : document.FilePath;

    public override void CreateAttributes() => m_attributes = new ConnectorButtonAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Variables", "Variables", "Nexo Variable and Nexo Custom Variable descriptors.", GH_ParamAccess.list);
        p.AddGenericParameter("Outputs", "Outputs", "Nexo Output descriptors.", GH_ParamAccess.list);
        p.AddGenericParameter("Shapes", "Shapes", "Optional Nexo Shape descriptors.", GH_ParamAccess.list);
        p.AddGenericParameter("Screenshots", "Screenshots", "Optional Nexo Screenshot descriptors, up to four.", GH_ParamAccess.list);
        p.AddBooleanParameter("Enabled", "Enabled", "Serve this study to AltaVex.", GH_ParamAccess.item, true);
        p.AddTextParameter("Project", "Project", "Project name shown in AltaVex.", GH_ParamAccess.item, "");
        p.AddTextParameter("External Revision", "External Revision", "Revision of external data or solvers the definition uses. A new revision counts as a changed calculation.", GH_ParamAccess.item, "");
        p.AddTextParameter("App Path", "App Path", "Optional desktop executable. Empty uses the installed or portable AltaVex.", GH_ParamAccess.item, "");
        // The descriptor lists may be empty, so a missing connection is reported by the study itself.
        for (int i = 0; i < 4; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) { }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var document = OnPingDocument();
        var runtime = StudyRuntime.For(document);
        List<IGH_Goo> variables = [], outputs = [], shapes = [], screenshots = [];
        bool enabled = true; string project = "", revision = "", appPath = "";
        da.GetDataList(0, variables); da.GetDataList(1, outputs); da.GetDataList(2, shapes); da.GetDataList(3, screenshots);
        da.GetData(4, ref enabled); da.GetData(5, ref project); da.GetData(6, ref revision); da.GetData(7, ref appPath);
        ExternalRevision = revision.Trim();
        _appPath = appPath.Trim();
        Message = enabled ? null : "Disabled";
        try
        {
            runtime.Configure(Ids(variables, "Variable"), Ids(outputs, "Output"), Ids(shapes, "Shape"), enabled, project.Trim(), Ids(screenshots, "Screenshot"));
            _configured = true;
        }
        catch (InvalidOperationException ex)
        {
            _configured = false;
            runtime.InvalidateConfiguration(ex.Message);
            if (enabled) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message);
        }
        DocumentRuntimeRegistry.For(document).StartServer();
    }

    private static Guid[] Ids(IEnumerable<IGH_Goo> items, string kind) => items
        .Select(item => item.ScriptVariable() is StudyPort { } port && port.Kind == kind ? port.ComponentId
            : throw new InvalidOperationException($"Connect only Nexo {kind} descriptors to {kind}s."))
        .ToArray();

    internal void SetProject(StudyProjectLink link)
    {
        _project = link;
        ProjectLinks.Save(InstanceGuid, DocumentKey, link);
        StudyRuntime.For(OnPingDocument()).Log.SetStudyFolder(link.Folder);
    }

    /// <summary>
    /// Repaints the connector, which is tinted while a study runs.
    /// </summary>
    internal void RefreshStudyState() => OnDisplayExpired(true);

    internal void OpenDesktop()
    {
        try
        {
            DesktopLauncher.Open(string.IsNullOrWhiteSpace(_appPath) ? DesktopInstallation.RegisteredPath : _appPath);
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            OnDisplayExpired(true);
        }
    }

    /// <summary>
    /// When the document closes, its study is released and its pipe server stops.
    /// </summary>
    public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
    {
        if (context == GH_DocumentContext.Close)
        {
            StudyRuntime.Release(document);
            DocumentRuntimeRegistry.Remove(document);
        }
        base.DocumentContextChanged(document, context);
    }

    public override bool Write(GH_IWriter writer)
    {
        if (_project is not null)
        {
            writer.SetString("NexoProjectId", _project.ProjectId.ToString());
            writer.SetString("NexoProjectFolder", _project.Folder);
        }
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        string id = "", folder = "";
        if (reader.TryGetString("NexoProjectId", ref id) && reader.TryGetString("NexoProjectFolder", ref folder) && Guid.TryParse(id, out var projectId))
            _project = new StudyProjectLink(projectId, folder);
        return base.Read(reader);
    }
}
