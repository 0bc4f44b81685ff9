/*
 * Saves a camera from the active Rhino viewport and later renders it to a PNG. SaveViewport
 * records the camera, frustum, display mode and grid flags. SolveInstance validates the name and
 * size, copies the size into the saved view and outputs a wrapped study port. Capture applies the
 * saved view to the active viewport, captures it and restores the user's view afterwards. The
 * saved view is stored in the Grasshopper file as JSON under "SavedViewport", and Definition
 * hashes that JSON, so changing the camera or size changes the hash.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Text.Json;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class ScreenshotComponent : NexoComponent
{
    /// <summary>
    /// Camera, Direction, Up and Target hold x, y, z. Frustum holds left, right, bottom, top, near,
    /// far. DisplayMode is the Rhino display mode id.
    /// </summary>
    private sealed record ViewSettings(double[] Camera, double[] Direction, double[] Up, double[] Target, double[] Frustum, bool Parallel, Guid DisplayMode, int Width, int Height, bool Grid, bool GridAxes, bool Axes);
    /// <summary>
    /// Null until a viewport is saved or read from the file; ValidateSaved and Capture refuse to
    /// run while it is null.
    /// </summary>
    private ViewSettings _view;
    private string _name = "View";
    /// <summary>
    /// The size from the last valid solve, used when SaveViewport builds a new view.
    /// </summary>
    private int _width = 1280, _height = 720;

    public ScreenshotComponent()
        : base("Nexo Screenshot", "Screenshot", "Save a Rhino viewport and capture it after each case.", "AltaVex", "Study") { }
    public override Guid ComponentGuid => new("688DD2B5-08AB-4738-AB71-3D3C775D2D84");
    protected override Bitmap Icon => ComponentIcons.Get("screenshot");
    /// <summary>
    /// SaveViewport does nothing unless the component is enabled and the study runtime reports
    /// "Ready".
    /// </summary>
    internal bool CanSave => !Locked && StudyRuntime.For(OnPingDocument()).State == "Ready";
    internal StudyCapture Definition => new(InstanceGuid.ToString("N"), _name, StudyCompatibility.Hash(JsonSerializer.Serialize(_view)));
    public override void CreateAttributes() => m_attributes = new ScreenshotAttributes(this);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Name", "Name", "Unique label for this saved camera.", GH_ParamAccess.item, "View");
        p.AddIntegerParameter("Width", "Width", "PNG width in pixels, 64–2048.", GH_ParamAccess.item, 1280);
        p.AddIntegerParameter("Height", "Height", "PNG height in pixels, 64–2048.", GH_ParamAccess.item, 720);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("Screenshot", "Screenshot", "Connect to Connector Screenshots. Duplicate components for multiple saved views.", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var name = ""; int width = 1280, height = 720;
        if (!da.GetData(0, ref name) || !da.GetData(1, ref width) || !da.GetData(2, ref height)) return;
        // Both bounds are inclusive: 64 and 2048 are accepted, 63 and 2049 are rejected.
        if (string.IsNullOrWhiteSpace(name) || width is < 64 or > 2048 || height is < 64 or > 2048)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide a name and image dimensions between 64 and 2048 pixels."); return; }
        _name = name.Trim(); _width = width; _height = height;
        if (_view is null) { Message = "Save a viewport"; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Arrange the active Rhino viewport, then click Save viewport."); }
        else { _view = _view with { Width = width, Height = height }; Message = "Viewport saved"; }
        // The port is output even before a viewport is saved; ValidateSaved rejects that case when
        // a run starts.
        da.SetData(0, new StudyPort(OnPingDocument().DocumentID, InstanceGuid, "Screenshot", _name).Wrap());
    }

    internal void SaveViewport()
    {
        if (!CanSave) return;
        try
        {
            // Thrown inside the try so the message becomes a runtime error on the component.
            var viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport
                ?? throw new InvalidOperationException("Open a Rhino model viewport first.");
            using var info = new ViewportInfo(viewport);
            if (info.IsTwoPointPerspectiveProjection) throw new InvalidOperationException("Use parallel or standard perspective for this release.");
            if (!info.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)) throw new InvalidOperationException("Viewport frustum is unavailable.");
            // The undo event is recorded before _view changes, so undo brings back the previous
            // saved view.
            RecordUndoEvent("Save screenshot viewport");
            // The target comes from the viewport itself, because ViewportInfo supplies only
            // location, direction and up here.
            _view = new([info.CameraLocation.X, info.CameraLocation.Y, info.CameraLocation.Z],
                [info.CameraDirection.X, info.CameraDirection.Y, info.CameraDirection.Z],
                [info.CameraUp.X, info.CameraUp.Y, info.CameraUp.Z],
                [viewport.CameraTarget.X, viewport.CameraTarget.Y, viewport.CameraTarget.Z], [left, right, bottom, top, near, far],
                info.IsParallelProjection, viewport.DisplayMode.Id, _width, _height,
                viewport.ConstructionGridVisible, viewport.ConstructionAxesVisible, viewport.WorldAxesVisible);
            // A new solve updates the message and the output with the new view.
            ExpireSolution(true);
        }
        catch (Exception exc)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exc.Message);
            // The error does not trigger a new solve, so the canvas is redrawn to show it.
            Instances.ActiveCanvas?.Invalidate();
        }
    }

    internal void ValidateSaved()
    {
        // A disabled (Locked) component counts as not ready, just like a missing view.
        if (Locked || _view is null) throw new InvalidOperationException($"Save and enable screenshot viewport '{_name}' before running.");
    }

    internal StudyImage Capture()
    {
        ValidateSaved();
        var v = _view;
        var rhinoView = RhinoDoc.ActiveDoc?.Views.ActiveView ?? throw new InvalidOperationException("Rhino viewport is unavailable for capture.");
        var viewport = rhinoView.ActiveViewport;
        // The original projection, display mode and target are kept so the finally block can
        // restore them even when capture fails.
        using var original = new ViewportInfo(viewport);
        using var originalMode = viewport.DisplayMode;
        var originalTarget = viewport.CameraTarget;
        try
        {
            using var info = new ViewportInfo
            {
                IsParallelProjection = v.Parallel,
                IsPerspectiveProjection = !v.Parallel
            };
            info.SetCameraLocation(new(v.Camera[0], v.Camera[1], v.Camera[2]));
            info.SetCameraDirection(new(v.Direction[0], v.Direction[1], v.Direction[2]));
            info.SetCameraUp(new(v.Up[0], v.Up[1], v.Up[2]));
            if (!info.SetFrustum(v.Frustum[0], v.Frustum[1], v.Frustum[2], v.Frustum[3], v.Frustum[4], v.Frustum[5])) throw new InvalidOperationException("Saved viewport is invalid.");
            // The screen port matches the output size, so the saved frustum maps onto a Width ×
            // Height image.
            info.SetScreenPort(new(0, 0, v.Width, v.Height));
            using var mode = DisplayModeDescription.GetDisplayMode(v.DisplayMode) ?? throw new InvalidOperationException("Install the saved Rhino display mode before capturing this view.");
            // Projection is applied without moving the target, and the target is set next without
            // moving the camera, so neither step undoes the other.
            if (!viewport.SetViewProjection(info, false)) throw new InvalidOperationException("Saved camera could not be applied.");
            viewport.SetCameraTarget(new Point3d(v.Target[0], v.Target[1], v.Target[2]), false);
            viewport.DisplayMode = mode;
            // ScaleScreenItems is off; the grid, grid axes and world axes follow the flags saved
            // with the view.
            var capture = new ViewCapture { Width = v.Width, Height = v.Height, ScaleScreenItems = false, DrawGrid = v.Grid, DrawGridAxes = v.GridAxes, DrawAxes = v.Axes };
            using var bitmap = capture.CaptureToBitmap(rhinoView) ?? throw new InvalidOperationException("Rhino could not capture the viewport.");
            using var stream = new MemoryStream(); bitmap.Save(stream, ImageFormat.Png);
            // The limit is 4,194,304 bytes (4 × 1024 × 1024) and applies to the encoded PNG, not
            // the raw bitmap.
            if (stream.Length > 4194304) throw new InvalidOperationException("Screenshot exceeds 4 MB. Lower the image dimensions.");
            return new(InstanceGuid.ToString("N"), _name, stream.ToArray());
        }
        finally { viewport.SetViewProjection(original, false); viewport.SetCameraTarget(originalTarget, false); viewport.DisplayMode = originalMode; rhinoView.Redraw(); }
    }
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // No key is written before a viewport is saved, and Read treats a missing key as no view.
        if (_view is not null) writer.SetString("SavedViewport", JsonSerializer.Serialize(_view));
        return base.Write(writer);
    }
    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // If the key is absent, text stays empty and the saved view becomes null.
        string text = ""; reader.TryGetString("SavedViewport", ref text);
        // Malformed JSON clears the saved view instead of failing the document load.
        try { _view = text.Length == 0 ? null : JsonSerializer.Deserialize<ViewSettings>(text); } catch (JsonException) { _view = null; }
        return base.Read(reader);
    }
}
