// Stand-in for Rhino (a CAD system): the UI thread, the document with its units, objects and
// views, the camera of a viewport, and a renderer that gives blank images. Not the real host.
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Inches, Feet }

    public static class RhinoApp
    {
        /// <summary>Posts the call to the UI thread and returns at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => UiThread.Post(() => method.DynamicInvoke(args));
        /// <summary>
        /// This stub always gives IntPtr.Zero, while Rhino gives the handle of its main window.
        /// </summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }

    /// <summary>
    /// The host's one UI thread. Work runs on a thread of its own; while a host window runs its
    /// message loop on that thread, work is posted to the window instead.
    /// </summary>
    public static class UiThread
    {
        private static readonly BlockingCollection<Action> Queue = new();
        private static readonly Thread Thread;
        private static Control _window;

        static UiThread()
        {
            Thread = new Thread(() => { foreach (var action in Queue.GetConsumingEnumerable()) Run(action); }) { IsBackground = true, Name = "UI" };
            Thread.SetApartmentState(ApartmentState.STA);
            Thread.Start();
        }

        public static bool IsCurrent => Thread.CurrentThread == Thread;

        public static void Post(Action action)
        {
            lock (Queue)
            {
                if (_window is { IsHandleCreated: true, IsDisposed: false }) _window.BeginInvoke(action);
                else Queue.Add(action);
            }
        }

        /// <summary>Runs the function on the UI thread and waits for its result.</summary>
        public static T Invoke<T>(Func<T> function)
        {
            if (IsCurrent) return function();
            var completion = new TaskCompletionSource<T>();
            Post(() => { try { completion.SetResult(function()); } catch (Exception ex) { completion.SetException(ex); } });
            return completion.Task.GetAwaiter().GetResult();
        }

        public static void Invoke(Action action) => Invoke(() => { action(); return true; });

        internal static void Attach(Control window)
        {
            lock (Queue) _window = window;
            window.BeginInvoke(new Action(() => { while (Queue.TryTake(out var action)) Run(action); }));
        }

        internal static void Detach(Control window)
        {
            lock (Queue) if (_window == window) _window = null;
        }

        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("UI thread: " + (ex.InnerException ?? ex)); }
        }
    }

    public sealed class RhinoDoc
    {
        private static readonly List<RhinoDoc> Documents = new();
        private static uint _serials;
        private static RhinoDoc _active;

        private RhinoDoc()
        {
            RuntimeSerialNumber = ++_serials;
            Views = new ViewTable(this);
        }

        /// <summary>Rhino always has a document; the first one is made on demand.</summary>
        public static RhinoDoc ActiveDoc { get => _active ??= Create(null); set => _active = value; }
        /// <summary>
        /// The template file name is ignored, so every new document starts with the defaults below,
        /// while Rhino builds the document from the given template.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var document = new RhinoDoc();
            lock (Documents) Documents.Add(document);
            return document;
        }
        public static RhinoDoc[] OpenDocuments() { lock (Documents) return Documents.ToArray(); }

        public uint RuntimeSerialNumber { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public string Path { get; set; }
        public ObjectTable Objects { get; } = new();
        public ViewTable Views { get; }

        /// <summary>Writes a plain text model: units, tolerance and each object's id and checksum.</summary>
        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            // Only UpdateDocumentPath is honoured; the other options are ignored. For example,
            // WriteSelectedObjectsOnly still writes every object, unlike Rhino.
            var lines = new List<string> { File3dm.Header, "units=" + ModelUnitSystem, "tolerance=" + ModelAbsoluteTolerance.ToString("R", CultureInfo.InvariantCulture) };
            lines.AddRange(Objects.Select(o => "object=" + o.Id + "," + o.Geometry.DataCRC(0)));
            File.WriteAllLines(path, lines);
            if (options.UpdateDocumentPath) Path = path;
            return true;
        }
    }
}

namespace Rhino.FileIO
{
    public sealed class FileWriteOptions : IDisposable
    {
        public bool UpdateDocumentPath { get; set; }
        public bool SuppressDialogBoxes { get; set; }
        public bool SuppressAllInput { get; set; }
        public bool WriteSelectedObjectsOnly { get; set; }
        public bool WriteUserData { get; set; }
        public void Dispose() { }
    }

    /// <summary>Reads back what RhinoDoc.Write3dmFile wrote; null when the file is not such a model.</summary>
    public sealed class File3dm : IDisposable
    {
        internal const string Header = "3dm stand-in model 1";
        private File3dm() { }

        public static File3dm Read(string path)
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            return lines.Length >= 3 && lines[0] == Header && Enum.TryParse(lines[1].Replace("units=", ""), out UnitSystem _) ? new File3dm() : null;
        }

        public void Dispose() { }
    }
}

namespace Rhino.DocObjects
{
    public sealed class RhinoObject(Guid id, GeometryBase geometry)
    {
        public Guid Id => id;
        public GeometryBase Geometry => geometry;
    }

    /// <summary>A camera: location, direction, up, frustum and screen port.</summary>
    public sealed class ViewportInfo : IDisposable
    {
        private double[] _frustum = [-0.4, 0.4, -0.225, 0.225, 1, 1000];

        public ViewportInfo() { }
        public ViewportInfo(RhinoViewport viewport) => CopyFrom(viewport.Projection);

        public bool IsParallelProjection { get; set; }
        public bool IsPerspectiveProjection { get => !IsParallelProjection && !IsTwoPointPerspectiveProjection; set { IsParallelProjection = !value; if (value) IsTwoPointPerspectiveProjection = false; } }
        public bool IsTwoPointPerspectiveProjection { get; internal set; }
        public Point3d CameraLocation { get; private set; } = new(60, -80, 50);
        public Vector3d CameraDirection { get; private set; } = new(-60, 80, -50);
        public Vector3d CameraUp { get; private set; } = new(0, 0, 1);
        public Rectangle ScreenPort { get; private set; } = new(0, 0, 1280, 720);

        public bool SetCameraLocation(Point3d location) { CameraLocation = location; return true; }
        public bool SetCameraDirection(Vector3d direction) { if (direction.Length == 0) return false; CameraDirection = direction; return true; }
        public bool SetCameraUp(Vector3d up) { if (up.Length == 0) return false; CameraUp = up; return true; }
        public bool SetScreenPort(Rectangle port) { if (port.Width <= 0 || port.Height <= 0) return false; ScreenPort = port; return true; }

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)
        {
            (left, right, bottom, top, near, far) = (_frustum[0], _frustum[1], _frustum[2], _frustum[3], _frustum[4], _frustum[5]);
            return true;
        }

        public bool SetFrustum(double left, double right, double bottom, double top, double near, double far)
        {
            if (left >= right || bottom >= top || near >= far || !IsParallelProjection && near <= 0) return false;
            _frustum = [left, right, bottom, top, near, far];
            return true;
        }

        internal void CopyFrom(ViewportInfo other)
        {
            IsParallelProjection = other.IsParallelProjection; IsTwoPointPerspectiveProjection = other.IsTwoPointPerspectiveProjection;
            CameraLocation = other.CameraLocation; CameraDirection = other.CameraDirection; CameraUp = other.CameraUp;
            ScreenPort = other.ScreenPort; _frustum = (double[])other._frustum.Clone();
        }

        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new();
        public Guid AddMesh(Mesh mesh) { var id = Guid.NewGuid(); _objects.Add(new RhinoObject(id, mesh)); return id; }
        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);
        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable(RhinoDoc document)
    {
        /// <summary>A model starts with one perspective view.</summary>
        public RhinoView ActiveView { get; set; } = new(document);
    }
}

namespace Rhino.Display
{
    public class RhinoView(RhinoDoc document)
    {
        public RhinoDoc Document => document;
        public RhinoViewport ActiveViewport { get; } = new();
        /// <summary>
        /// The body is empty in this stub, so nothing is redrawn, while Rhino redraws the view.
        /// </summary>
        public void Redraw() { }
    }

    public sealed class RhinoPageView(RhinoDoc document) : RhinoView(document);

    public sealed class RhinoViewport
    {
        internal ViewportInfo Projection { get; } = new();
        public Guid Id { get; } = Guid.NewGuid();
        public Point3d CameraTarget { get; private set; } = new(0, 0, 0);
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
        public bool ConstructionGridVisible { get; set; } = true;
        public bool ConstructionAxesVisible { get; set; } = true;
        public bool WorldAxesVisible { get; set; } = true;

        /// <summary>
        /// updateTargetLocation is ignored and CameraTarget never changes here, while Rhino can
        /// move the target to match the new projection.
        /// </summary>
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (!projection.GetFrustum(out _, out _, out _, out _, out _, out _)) return false;
            Projection.CopyFrom(projection);
            return true;
        }

        /// <summary>
        /// updateCameraLocation is ignored, so only the target moves and the camera stays put,
        /// unlike Rhino, which can move the camera with it.
        /// </summary>
        public bool SetCameraTarget(Point3d target, bool updateCameraLocation) { CameraTarget = target; return true; }

        /// <summary>
        /// lensLength is ignored and only the projection flags change, while Rhino also applies the
        /// given lens length.
        /// </summary>
        public bool ChangeToTwoPointPerspectiveProjection(double lensLength)
        {
            Projection.IsParallelProjection = false;
            Projection.IsTwoPointPerspectiveProjection = true;
            return true;
        }
    }

    public sealed class DisplayModeDescription(Guid id) : IDisposable
    {
        internal static readonly Guid WireframeId = new("1B5D3C47-2C0E-4B0C-9E59-5D0F7A9C2001");
        internal static readonly Guid ShadedId = new("1B5D3C47-2C0E-4B0C-9E59-5D0F7A9C2002");
        public Guid Id => id;

        /// <summary>
        /// Only the wireframe and shaded ids give a mode here, and every other id gives null, while
        /// Rhino also finds its other installed display modes.
        /// </summary>
        public static DisplayModeDescription GetDisplayMode(Guid id) =>
            id == WireframeId || id == ShadedId ? new(id) : null;

        public void Dispose() { }
    }

    public sealed class DisplayMaterial(Color diffuse) : IDisposable
    {
        public Color Diffuse => diffuse;
        public void Dispose() { }
    }

    /// <summary>The renderer stand-in: it lets enabled conduits take part, then gives a blank image.</summary>
    public sealed class DisplayPipeline
    {
        private DisplayPipeline() { }

        public static Bitmap DrawToBitmap(RhinoViewport viewport, int width, int height)
        {
            var pipeline = new DisplayPipeline();
            foreach (var conduit in DisplayConduit.Enabled_.ToArray())
            {
                conduit.OnCalculateBoundingBox(new CalculateBoundingBoxEventArgs(RhinoDoc.ActiveDoc));
                conduit.OnPostDrawObjects(new DrawEventArgs(RhinoDoc.ActiveDoc, pipeline, viewport));
            }
            return Blank(width, height);
        }

        internal static Bitmap Blank(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            return bitmap;
        }
    }

    public sealed class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool ScaleScreenItems { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool DrawAxes { get; set; }
        /// <summary>
        /// The grid, axes and screen-item settings are ignored, and the result is always the blank
        /// white image from DrawToBitmap, unlike Rhino's capture of the rendered view.
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView sourceView) => DisplayPipeline.DrawToBitmap(sourceView.ActiveViewport, Width, Height);
    }

    public class CalculateBoundingBoxEventArgs(RhinoDoc document)
    {
        public RhinoDoc RhinoDoc => document;
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
    }

    public class DrawEventArgs(RhinoDoc document, DisplayPipeline display, RhinoViewport viewport)
    {
        public RhinoDoc RhinoDoc => document;
        public DisplayPipeline Display => display;
        public RhinoViewport Viewport => viewport;
    }

    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Enabled_ = new();

        public bool Enabled
        {
            get { lock (Enabled_) return Enabled_.Contains(this); }
            set { lock (Enabled_) { Enabled_.Remove(this); if (value) Enabled_.Add(this); } }
        }

        internal void OnCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        internal void OnPostDrawObjects(DrawEventArgs e) => PostDrawObjects(e);
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
    }
}

namespace Rhino.Geometry
{
    public readonly struct Point3d(double x, double y, double z)
    {
        public double X => x;
        public double Y => y;
        public double Z => z;
    }

    public readonly struct Point3f(float x, float y, float z)
    {
        public float X => x;
        public float Y => y;
        public float Z => z;
    }

    public readonly struct Vector3d(double x, double y, double z)
    {
        public double X => x;
        public double Y => y;
        public double Z => z;
        public double Length => Math.Sqrt(x * x + y * y + z * z);
    }

    public readonly struct BoundingBox(Point3d min, Point3d max)
    {
        public static BoundingBox Empty => new(new(1, 1, 1), new(-1, -1, -1));
        public Point3d Min => min;
        public Point3d Max => max;
        public bool IsValid => min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;

        public static BoundingBox Union(BoundingBox a, BoundingBox b) => !a.IsValid ? b : !b.IsValid ? a : new(
            new(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
            new(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
    }

    public sealed class MeshingParameters
    {
        public static MeshingParameters Default { get; } = new();
    }

    public abstract class GeometryBase
    {
        /// <summary>A CRC-32 of the geometry's data, continuing from the given remainder.</summary>
        public uint DataCRC(uint currentRemainder)
        {
            uint crc = ~currentRemainder;
            foreach (byte value in System.Text.Encoding.UTF8.GetBytes(DataText()))
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            return ~crc;
        }

        private protected abstract string DataText();
    }

    public readonly struct MeshFace(int a, int b, int c, int d)
    {
        public int A => a;
        public int B => b;
        public int C => c;
        public int D => d;
        public bool IsTriangle => c == d;
    }

    public sealed class MeshVertexList : List<Point3f>
    {
        public int Add(double x, double y, double z) { Add(new Point3f((float)x, (float)y, (float)z)); return Count - 1; }
    }

    public sealed class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) { Add(new MeshFace(a, b, c, c)); return Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Add(new MeshFace(a, b, c, d)); return Count - 1; }
    }

    public sealed class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new();
        public MeshFaceList Faces { get; } = new();
        public bool IsValid => Vertices.Count > 0 && Faces.Count > 0 &&
            Faces.All(f => new[] { f.A, f.B, f.C, f.D }.All(i => i >= 0 && i < Vertices.Count));

        public BoundingBox GetBoundingBox(bool accurate) => Vertices.Count == 0 ? BoundingBox.Empty : new(
            new(Vertices.Min(v => v.X), Vertices.Min(v => v.Y), Vertices.Min(v => v.Z)),
            new(Vertices.Max(v => v.X), Vertices.Max(v => v.Y), Vertices.Max(v => v.Z)));

        private protected override string DataText() =>
            string.Join(";", Vertices.Select(v => FormattableString.Invariant($"{v.X},{v.Y},{v.Z}"))) + "|" +
            string.Join(";", Faces.Select(f => $"{f.A},{f.B},{f.C},{f.D}"));
    }
}
