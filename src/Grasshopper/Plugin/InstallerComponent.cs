/*
 * Grasshopper component, hidden from the toolbar, that reports a desktop application path resolved
 * from the plugin assembly's location. SolveInstance writes a fixed instruction text and that
 * path, and sets the component Message to "Portable installation". InstallAsync fetches the latest
 * release and installs it, reporting progress through Update. Update moves to the UI thread and
 * schedules a solution that stores the status and re-solves this component if it is still in the
 * document. The previous Install flag round-trips through the document file.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

using System.Net.Http;
using global::Grasshopper.Kernel;
using global::Grasshopper.Kernel.Special;

public sealed class InstallerComponent : NexoComponent
{
    /// <summary>
    /// Persisted under "NexoInstallPrevious" by Write and Read.
    /// </summary>
    private bool _previous;
    /// <summary>
    /// Token source for an install run. RemovedFromDocument cancels it, and InstallAsync clears and
    /// disposes it when the run ends.
    /// </summary>
    private CancellationTokenSource? _operation;
    private string _status = "Set Install to True";
    private string _path = string.Empty;
    private string? _error;

    public InstallerComponent() : base(
        "AltaVex Installer",
        "Installer",
        "Online installation is deferred. Copy the entire portable output folder into Grasshopper Libraries.",
        "AltaVex", "Connect")
    {
    }

    public override Guid ComponentGuid => new("4CD28964-504D-4E13-9759-B5275532CD91");
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("installer");

    protected override void RegisterInputParams(GH_InputParamManager p)
        => p.AddBooleanParameter("Install", "Install", "Reserved for the online release. This portable build does not download anything.", GH_ParamAccess.item, false);

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Status", "Status", "Download progress or installation error.", GH_ParamAccess.item);
        p.AddTextParameter("App Path", "App Path", "Installed executable. Connector also discovers this saved path automatically.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // Prefers the assembly location recorded by Grasshopper's component server, and falls back
        // to this type's assembly location when that is empty or whitespace.
        var source = global::Grasshopper.Instances.ComponentServer.FindAssemblyByObject(this)?.Location;
        if (string.IsNullOrWhiteSpace(source))
        {
            source = typeof(InstallerComponent).Assembly.Location;
        }
        _path = PortableDesktopPath.Resolve(null, source);
        _status = "Portable installation";
        Message = _status;

        // The Status output always carries this fixed instruction, and the Install input is not
        // read.
        da.SetData(0, "Copy the entire output folder, including Desktop. Online installation is deferred.");
        da.SetData(1, _path);
    }

    private async Task InstallAsync(CancellationTokenSource operation)
    {
        try
        {
            using var client = ReleaseService.CreateClient();
            var release = await ReleaseService.Latest(client, operation.Token).ConfigureAwait(false);
            // ConfigureAwait(false) lets the rest of the run continue off the UI thread, which is
            // why status changes go through Update.
            await DesktopInstallation.Install(client, release, status => Update(status, null), operation.Token).ConfigureAwait(false);
            Update("Installed", null);
        }
        catch (OperationCanceledException)
        {
            Update("Canceled", null);
        }
        catch (Exception ex)
        {
            Update("Install failed", ex.Message);
        }
        finally
        {
            _operation = null;
            operation.Dispose();
        }
    }

    private void Update(string status, string? error)
    {
        // The UI-thread call and the scheduled solution apply the field writes between solutions.
        // The membership check skips a component that was removed before the callback ran.
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            var document = OnPingDocument();
            if (document is null) return;
            document.ScheduleSolution(1, current =>
            {
                if (!current.Objects.Contains(this)) return;
                _status = status;
                _error = error;
                ExpireSolution(false);
            });
        });
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        writer.SetBoolean("NexoInstallPrevious", _previous);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        reader.TryGetBoolean("NexoInstallPrevious", ref _previous);
        return base.Read(reader);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // A finished install may already have disposed the source, so ObjectDisposedException is
        // ignored.
        try { _operation?.Cancel(); } catch (ObjectDisposedException) { }
        base.RemovedFromDocument(document);
    }
}
