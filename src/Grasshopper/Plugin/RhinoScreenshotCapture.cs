/*
 * Saves a Rhino model viewport's camera, frustum, display mode and grid and axes flags as
 * ScreenshotViewSettings, and later replays them to capture a PNG that includes the Grasshopper
 * preview. Save reads the settings from the viewport. Capture first checks that the matching Rhino
 * document and Grasshopper definition are active, then temporarily applies the saved camera,
 * target and display mode and clears the preview filter. It captures either on screen through
 * ViewCapture or offscreen through DrawToBitmap, using a conduit that draws the preview objects
 * itself. Its finally block puts the viewport and preview filter back on every exit path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class RhinoScreenshotCapture
{
    /// <summary>
    /// Reads the active viewport's camera into settings; the frustum is stored in the order left,
    /// right, bottom, top, near, far, which is the index order Capture passes back to SetFrustum.
    /// </summary>
    internal static ScreenshotViewSettings Save(RhinoView view, int width, int height)
    {
        if (view is RhinoPageView) throw new InvalidOperationException("Save a model viewport, not a layout or detail view.");
        var viewport = view.ActiveViewport;
        using var projection = new ViewportInfo(viewport);
        // Capture can only reapply parallel or standard perspective through IsParallelProjection
        // and IsPerspectiveProjection, so a two-point camera could not be reproduced.
        if (projection.IsTwoPointPerspectiveProjection) throw new InvalidOperationException("Use parallel or standard perspective for screenshots.");
        if (!projection.GetFrustum(out var left, out var right, out var bottom, out var top, out var near, out var far))
            throw new InvalidOperationException("The viewport camera is unavailable. Redraw Rhino and try again.");
        var settings = new ScreenshotViewSettings(
            new[] { projection.CameraLocation.X, projection.CameraLocation.Y, projection.CameraLocation.Z },
            new[] { projection.CameraDirection.X, projection.CameraDirection.Y, projection.CameraDirection.Z },
            new[] { projection.CameraUp.X, projection.CameraUp.Y, projection.CameraUp.Z },
            new[] { viewport.CameraTarget.X, viewport.CameraTarget.Y, viewport.CameraTarget.Z },
            new[] { left, right, bottom, top, near, far }, projection.IsParallelProjection, viewport.DisplayMode.Id,
            width, height, viewport.ConstructionGridVisible, viewport.ConstructionAxesVisible, viewport.WorldAxesVisible);
        // Validate runs here and again at the start of Capture, so settings are checked both when
        // stored and when replayed.
        settings.Validate(); return settings;
    }

    /// <summary>
    /// Returns PNG bytes of the view rendered with the saved camera; every check that can throw
    /// runs before any viewport state is changed.
    /// </summary>
    internal static byte[] Capture(GH_Document document, RhinoView view, ScreenshotViewSettings saved)
    {
        saved.Validate();
        if (view is RhinoPageView) throw new InvalidOperationException("Choose a Rhino model viewport before starting the study.");
        // Comparing runtime serial numbers ensures the view belongs to the Rhino document that is
        // active right now.
        if (view.Document is not { } rhino ||
            RhinoDoc.ActiveDoc?.RuntimeSerialNumber != rhino.RuntimeSerialNumber)
            throw new InvalidOperationException("Keep the Rhino model used by this study active for screenshots.");
        if (Instances.ActiveCanvas?.Document != document)
            throw new InvalidOperationException("Keep this study's Grasshopper definition active so its geometry preview can be captured.");
        if (document.PreviewMode == GH_PreviewMode.Disabled)
            throw new InvalidOperationException("Grasshopper preview is disabled. Enable shaded or wireframe preview before capturing.");
        if (!document.Enabled)
            throw new InvalidOperationException("Grasshopper preview is unavailable while the definition is disabled.");
        var viewport = view.ActiveViewport;
        // The original projection, display mode, target and preview filter are taken before any
        // change so the finally block can restore them.
        using var original = new ViewportInfo(viewport);
        using var originalMode = viewport.DisplayMode;
        var originalTarget = viewport.CameraTarget;
        var originalPreviewFilter = document.PreviewFilter;
        try
        {
            // A fresh copy of the current viewport is edited and only applied to the live viewport
            // through SetViewProjection further down.
            using (var projection = new ViewportInfo(viewport))
            {
                // Both flags are set explicitly so the copy ends up in exactly one of parallel or
                // perspective mode.
                projection.IsParallelProjection = saved.Parallel;
                projection.IsPerspectiveProjection = !saved.Parallel;
                projection.SetCameraLocation(new(saved.Camera[0], saved.Camera[1], saved.Camera[2]));
                projection.SetCameraDirection(new(saved.Direction[0], saved.Direction[1], saved.Direction[2]));
                projection.SetCameraUp(new(saved.Up[0], saved.Up[1], saved.Up[2]));
                if (!projection.SetFrustum(saved.Frustum[0], saved.Frustum[1], saved.Frustum[2],
                        saved.Frustum[3], saved.Frustum[4], saved.Frustum[5]))
                    throw new InvalidOperationException("The saved camera could not be applied. Save the viewport again.");
                // The mode lookup happens before SetViewProjection, so a missing display mode
                // throws while the camera is still untouched.
                using var mode = DisplayModeDescription.GetDisplayMode(saved.DisplayMode) ??
                    throw new InvalidOperationException("The saved Rhino display mode is missing. Choose an available mode and save the viewport again.");
                if (!viewport.SetViewProjection(projection, false))
                    throw new InvalidOperationException("Rhino rejected the saved camera.");
                viewport.SetCameraTarget(new(saved.Target[0], saved.Target[1], saved.Target[2]), false);
                viewport.DisplayMode = mode;
                // Clears the filter for the duration of the capture; the finally block restores
                // the previous value.
                document.PreviewFilter = GH_PreviewFilter.None;
                // Only visible, preview-capable objects are collected; this array both drives the
                // offscreen decision and is what the offscreen conduit draws.
                var objects = document.Objects.OfType<IGH_PreviewObject>()
                    .Where(item => !item.Hidden && item.IsPreviewCapable).ToArray();
                var previewBoundsReady = document.PreviewBoundingBox.IsValid;
                // The editor counts as hidden when it is missing, not visible or minimized, or
                // when Rhino's main window is minimized.
                var editorHidden = Instances.DocumentEditor?.Visible != true ||
                    Instances.DocumentEditor is { WindowState: System.Windows.Forms.FormWindowState.Minimized } ||
                    NativeWindowState.IsMinimized(Rhino.RhinoApp.MainWindowHandle());
                var offscreen = editorHidden;
                // Example: editor visible, 3 preview objects, invalid preview bounding box, so
                // offscreen becomes true; with 0 objects the on-screen path is kept.
                if (!offscreen && objects.Length > 0 && !previewBoundsReady) offscreen = true;
                StudyRuntime.For(document).Log.Write("Grasshopper.Screenshot", "PreviewState",
                    $"solutionState={document.SolutionState}; enabled={document.Enabled}; editorVisible={Instances.DocumentEditor?.Visible}; offscreen={offscreen}; visibleObjects={objects.Length}; previewBoundsReady={previewBoundsReady}; viewport={viewport.Id}; displayMode={saved.DisplayMode}");
                // Redraws so the on-screen pipeline shows the newly applied camera and mode before
                // ViewCapture reads it.
                if (!offscreen) view.Redraw();
                using var bitmap = offscreen
                    ? CaptureOffscreen(document, view, saved, objects)
                    : new ViewCapture { Width = saved.Width, Height = saved.Height, ScaleScreenItems = false,
                                        DrawGrid = saved.Grid, DrawGridAxes = saved.GridAxes, DrawAxes = saved.Axes }
                        .CaptureToBitmap(view) ?? throw new InvalidOperationException("Rhino returned no image. Check its viewport and display driver.");
                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                // 4_194_304 bytes is 4 × 1024 × 1024, and the limit is checked on the encoded PNG
                // rather than on the raw bitmap.
                if (stream.Length > 4_194_304) throw new InvalidOperationException("Screenshot exceeds 4 MB. Lower Width or Height.");
                return stream.ToArray();
            }
        }
        finally
        {
            // Restores state in reverse order and redraws, so the user's view returns even when
            // capture threw.
            document.PreviewFilter = originalPreviewFilter;
            viewport.SetViewProjection(original, false);
            viewport.SetCameraTarget(originalTarget, false);
            viewport.DisplayMode = originalMode;
            view.Redraw();
        }
    }

    /// <summary>
    /// Renders the viewport offscreen with DrawToBitmap at the saved size while the conduit draws
    /// the given preview objects, and returns the bitmap, which the caller then owns.
    /// </summary>
    private static Bitmap CaptureOffscreen(GH_Document document, RhinoView view, ScreenshotViewSettings saved,
        IGH_PreviewObject[] objects)
    {
        var viewport = view.ActiveViewport;
        // DrawToBitmap uses the viewport's own grid and axes flags, so they are swapped for the
        // saved ones here and put back in finally.
        var grid = viewport.ConstructionGridVisible;
        var axes = viewport.ConstructionAxesVisible;
        var worldAxes = viewport.WorldAxesVisible;
        using var conduit = new OffscreenPreviewConduit(document, view.Document, objects);
        try
        {
            viewport.ConstructionGridVisible = saved.Grid; viewport.ConstructionAxesVisible = saved.GridAxes;
            viewport.WorldAxesVisible = saved.Axes; conduit.Enabled = true;
            var bitmap = DisplayPipeline.DrawToBitmap(viewport, saved.Width, saved.Height) ??
                throw new InvalidOperationException("Rhino could not render the minimized viewport offscreen.");
            // A zero count with objects present means the conduit's draw pass never ran; the
            // bitmap is disposed because it will not be returned.
            if (objects.Length > 0 && conduit.DrawnObjects == 0)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("Offscreen rendering did not receive Grasshopper geometry. The image was not saved; check the Rhino display driver and support log.");
            }
            StudyRuntime.For(document).Log.Write(
                "Grasshopper.Screenshot", "OffscreenRendered",
                $"previewObjects={objects.Length}; drawnObjects={conduit.DrawnObjects}");
            return bitmap;
        }
        finally { conduit.Enabled = false; viewport.ConstructionGridVisible = grid; viewport.ConstructionAxesVisible = axes; viewport.WorldAxesVisible = worldAxes; }
    }

    /// <summary>
    /// Draws the given Grasshopper preview objects during Rhino draw passes while Enabled is true,
    /// counting how many mesh draws took place.
    /// </summary>
    private sealed class OffscreenPreviewConduit : DisplayConduit, IDisposable
    {
        private readonly GH_Document _document;
        private readonly RhinoDoc _rhino;
        private readonly IGH_PreviewObject[] _objects;

        public OffscreenPreviewConduit(GH_Document document, RhinoDoc rhino, IGH_PreviewObject[] objects)
        {
            _document = document; _rhino = rhino; _objects = objects;
            _shade = new(Color.FromArgb(0xA0, 0xBE, 0xD2));
            _selectedShade = new(Color.FromArgb(0xFF, 0xBE, 0x5A));
        }
        private readonly DisplayMaterial _shade;
        private readonly DisplayMaterial _selectedShade;
        internal int DrawnObjects { get; private set; }

        /// <summary>
        /// Adds each valid clipping box to the scene bounds so the near and far planes do not cut
        /// the preview geometry off.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // Skips events for another Rhino document; if either document is null the objects are
            // still included.
            if (_rhino is not null && e.RhinoDoc is { } rhino && rhino.RuntimeSerialNumber != _rhino.RuntimeSerialNumber) return;
            foreach (var item in _objects)
                if (item.ClippingBox.IsValid) e.IncludeBoundingBox(item.ClippingBox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (_rhino is not null && e.RhinoDoc is { } rhino && rhino.RuntimeSerialNumber != _rhino.RuntimeSerialNumber) return;
            var args = new PreviewArgs(_document, e.Display, e.Viewport, _shade, _selectedShade);
            // All meshes are drawn before any wires so wires sit over shading; DrawnObjects adds
            // one per object on every draw pass, so it accumulates across repaints.
            foreach (var item in _objects) { item.DrawViewportMeshes(args); DrawnObjects++; }
            foreach (var item in _objects) item.DrawViewportWires(args);
        }

        /// <summary>
        /// The conduit is turned off before its materials are disposed, so no later draw pass uses
        /// freed materials.
        /// </summary>
        public void Dispose() { Enabled = false; _shade.Dispose(); _selectedShade.Dispose(); }
    }

    /// <summary>
    /// Gives preview objects fixed drawing settings: curve thickness 2, fixed wire colours, the
    /// conduit's two shade materials and default meshing parameters.
    /// </summary>
    private sealed class PreviewArgs : IGH_PreviewArgs
    {
        private readonly GH_Document _document;
        private readonly DisplayPipeline _display;
        private readonly RhinoViewport _viewport;
        private readonly DisplayMaterial _shade;
        private readonly DisplayMaterial _selectedShade;
        public PreviewArgs(GH_Document document, DisplayPipeline display, RhinoViewport viewport,
            DisplayMaterial shade, DisplayMaterial selectedShade) =>
            (_document, _display, _viewport, _shade, _selectedShade) = (document, display, viewport, shade, selectedShade);
        public GH_Document Document => _document;
        public DisplayPipeline Display => _display;
        public RhinoViewport Viewport => _viewport;
        public int DefaultCurveThickness => 2;
        public Color WireColour => Color.FromArgb(0x30, 0x73, 0xA6);
        public Color WireColour_Selected => Color.FromArgb(0xFF, 0xBE, 0x5A);
        public DisplayMaterial ShadeMaterial => _shade;
        public DisplayMaterial ShadeMaterial_Selected => _selectedShade;
        public MeshingParameters MeshingParameters => MeshingParameters.Default;
    }

    private static class NativeWindowState
    {
        [DllImport("user32.dll", SetLastError = false)]
        private static extern bool IsIconic(IntPtr window);
        /// <summary>
        /// Returns false off Windows or for a zero handle, so IsIconic is only called with a real
        /// Windows handle.
        /// </summary>
        internal static bool IsMinimized(IntPtr window) => OperatingSystem.IsWindows() && window != IntPtr.Zero && IsIconic(window);
    }
}
