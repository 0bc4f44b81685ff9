using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Telretec.AltaVex.Grasshopper.Plugin;
using Xunit;

namespace Telretec.AltaVex.Tests.Window;

/// <summary>
/// The host's editor window, running its message loop on the UI thread for the whole test run, with
/// the plug-in loaded; documents are shown on its canvas and the mouse is sent to the canvas.
/// </summary>
static class HostWindow
{
    static readonly Lazy<GH_DocumentEditor> Editor = new(() =>
    {
        Instances.ComponentServer.LoadAssembly(typeof(ConnectorComponent).Assembly);
        var shown = new ManualResetEventSlim();
        UiThread.Post(() =>
        {
            var editor = new GH_DocumentEditor();
            editor.Shown += (_, _) => shown.Set();
            System.Windows.Forms.Application.Run(editor);
        });
        Assert.True(shown.Wait(20000), "The editor window did not open.");
        // The events of a window just shown (the pointer entering it among them) pass first.
        Thread.Sleep(300);
        UiThread.Invoke(System.Windows.Forms.Application.DoEvents);
        return Instances.DocumentEditor;
    });

    public static GH_Canvas Canvas => Editor.Value.Canvas;

    /// <summary>Shows a new document holding the objects at the given pivots, wired by the callback, and solves it.</summary>
    public static GH_Document Show(Action<GH_Document> wire = null, params (IGH_DocumentObject Object, float X, float Y)[] objects)
    {
        var canvas = Canvas;
        return UiThread.Invoke(() =>
        {
            Close();
            var document = new GH_Document();
            foreach (var (obj, x, y) in objects)
            {
                obj.CreateAttributes();
                obj.Attributes.Pivot = new PointF(x, y);
                document.AddObject(obj, false);
            }
            wire?.Invoke(document);
            Instances.DocumentServer.AddDocument(document);
            canvas.Document = document;
            document.NewSolution(true);
            canvas.Refresh();
            return document;
        });
    }

    /// <summary>Closes the shown document, on the UI thread.</summary>
    public static void Close()
    {
        if (!Editor.IsValueCreated || Canvas.Document is not { } shown) return;
        Instances.DocumentServer.RemoveDocument(shown);
        Canvas.Document = null;
    }

    public static T Ui<T>(Func<T> read) => UiThread.Invoke(read);
    public static void Ui(Action action) => UiThread.Invoke(action);

    /// <summary>Sends a mouse event to the canvas at a canvas location, as the window does.</summary>
    public static void Mouse(string handler, PointF at, MouseButtons button = MouseButtons.Left, int clicks = 1) => Ui(() => Send(handler, at, button, clicks));

    /// <summary>Sends the event without waiting, for an event that opens a modal dialog.</summary>
    public static void MouseAndGo(string handler, PointF at) => UiThread.Post(() => Send(handler, at, MouseButtons.Left, 1));

    static void Send(string handler, PointF at, MouseButtons button, int clicks)
    {
        var viewport = Canvas.Viewport;
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Canvas,
            [new MouseEventArgs(button, clicks, (int)Math.Round(at.X * viewport.Zoom + viewport.Tx), (int)Math.Round(at.Y * viewport.Zoom + viewport.Ty), 0)]);
    }

    public static void Click(PointF at)
    {
        Mouse("OnMouseDown", at);
        Mouse("OnMouseMove", at);
        Mouse("OnMouseUp", at);
        Ui(() => Canvas.Refresh());
    }

    /// <summary>Waits for a window of the type to open, such as a dialog the plug-in shows.</summary>
    public static T WaitFor<T>(Func<T, bool> match = null) where T : Form
    {
        for (var i = 0; i < 200; i++)
        {
            var form = Ui(() => System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match?.Invoke(f) ?? true)));
            if (form is not null) return form;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"No {typeof(T).Name} opened.");
    }

    public static PointF Center(RectangleF box) => new(box.Left + box.Width / 2, box.Top + box.Height / 2);

    /// <summary>An object written and read back as the host saves and opens a definition.</summary>
    public static T Reload<T>(T obj) where T : IGH_DocumentObject, new()
    {
        var archive = new GH_Archive();
        archive.AppendObject(obj, "Object");
        var copy = new T();
        Assert.True(copy.Read(archive.GetRootNode.FindChunk("Object")));
        return copy;
    }

    /// <summary>Points the host's local application data (project links, samples) at a folder until disposed.</summary>
    public sealed class DataHome : IDisposable
    {
        readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        public DataHome(string folder) => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
    }
}
