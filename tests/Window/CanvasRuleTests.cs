using System.Drawing;
using System.Windows.Forms;
using System.Text.Json;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Display;
using Telretec.AltaVex.Grasshopper.Plugin;
using Telretec.AltaVex.Tests.Core;
using Xunit;
using static Telretec.AltaVex.Tests.Window.HostWindow;

namespace Telretec.AltaVex.Tests.Window;

/// <summary>The rules the window's jobs rest on.</summary>
public sealed class CanvasRuleTests : IDisposable
{
    public void Dispose() => Ui(Close);

    [Fact]
    public void CustomValuesParseInEntryOrderAndNameTheirFirstProblem()
    {
        Assert.Equal([0.3m, 1000m, -2m, 0.5m], CustomVariableValues.Parse("0.3\r\n1e3, -2;\t0.5 "));
        string Problem(string text) => Assert.Throws<FormatException>(() => CustomVariableValues.Parse(text)).Message;
        Assert.Equal("Enter at least one value.", Problem(" ,;\n"));
        Assert.Equal("Item 2 is not a valid number: 3x. Use a decimal point, such as 0.3.", Problem("1 3x"));
        Assert.Equal("Item 3 repeats 1.00. Each value must be unique.", Problem("1 2 1.00"));
        Assert.Equal("Item 1 is not a valid number: " + new string('9', 24) + "…. Use a decimal point, such as 0.3.", Problem(new string('9', 30) + "x"));
    }

    [Fact]
    public void RailPositionsMapToTheNearestValueIndex()
    {
        var rail = new RectangleF(100, 0, 200, 20);
        Assert.Equal([0, 1, 2, 2, 4, 5, -1], new[] { 100f, 140f, 175f, 200f, 300f, 350f, 70f }.Select(x => CustomVariableAppearance.IndexAt(x, rail, 5)));
        Assert.Equal(0, CustomVariableAppearance.IndexAt(250, rail, 1));
    }

    [Fact]
    public void CustomVariableReadRefusesEmptyOrRepeatedListsAndClampsItsIndex()
    {
        static (bool, CustomVariableComponent) Read(string values, int index)
        {
            var chunk = new GH_Chunk("Object");
            chunk.SetString("NexoValues", values); chunk.SetInt32("NexoIndex", index);
            chunk.SetString("NexoName", "Gap"); chunk.SetString("NexoDescription", ""); chunk.SetString("NexoUnit", "mm");
            var component = new CustomVariableComponent();
            return (component.Read(chunk), component);
        }
        Assert.False(Read("[]", 0).Item1);
        Assert.False(Read("[1,1.0]", 0).Item1);
        var (read, component) = Read("[4,5,6]", 7);
        Assert.True(read);
        Assert.Equal((6m, "Gap", "mm"), (component.CurrentValue, component.VariableName, component.UnitText));
    }

    [Fact]
    public async Task NothingIsEditedWhileAStudyRuns()
    {
        var custom = new CustomVariableComponent();
        var output = new StudyOutputComponent();
        var screenshot = new ScreenshotComponent();
        var connector = new ConnectorComponent();
        var document = Show(_ =>
        {
            output.Params.Input[0].AddSource(custom.Params.Output[0]);
            connector.Params.Input[0].AddSource(custom.Params.Output[1]);
            connector.Params.Input[1].AddSource(output.Params.Output[1]);
        }, (custom, 0, 0), (output, 320, 0), (screenshot, 320, 160), (connector, 600, 40));
        var runtime = StudyRuntime.For(document);
        await runtime.BeginAsync((await StudyRuntime.OnUi(runtime.Schema)).Fingerprint);
        try
        {
            var bounds = Ui(() => custom.Attributes.Bounds);
            var rail = CustomVariableAppearance.Rail(new RectangleF(bounds.Left + 8, bounds.Bottom - 94, bounds.Width - 16, 88));
            Click(new PointF(rail.Right - 1, Center(rail).Y));
            Ui(() => custom.Edit());
            Assert.Equal((0.3m, false, false), Ui(() => (custom.CurrentValue, custom.CanEdit, screenshot.CanSave)));
            Assert.Empty(Ui(() => document.UndoServer.UndoNames));
        }
        finally { await runtime.EndAsync(); }
    }

    [Fact]
    public void ScreenshotRefusesATwoPointPerspective()
    {
        var view = RhinoDoc.ActiveDoc.Views.ActiveView;
        var twoPoint = new RhinoView(RhinoDoc.ActiveDoc);
        twoPoint.ActiveViewport.ChangeToTwoPointPerspectiveProjection(50);
        RhinoDoc.ActiveDoc.Views.ActiveView = twoPoint;
        try
        {
            var screenshot = new ScreenshotComponent();
            Show(null, (screenshot, 100, 100));
            Ui(() => screenshot.SaveViewport());
            Assert.Equal(["Use parallel or standard perspective for this release."], Ui(() => screenshot.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
            Assert.Throws<InvalidOperationException>(() => Ui(() => screenshot.ValidateSaved()));
        }
        finally { RhinoDoc.ActiveDoc.Views.ActiveView = view; }
    }

    const string Downloads = "https://github.com/sample-dev/AltaVex/releases/download/v1.2.3/";

    static JsonElement Release(string tag = "v1.2.3", bool draft = false, string package = Downloads + ReleaseService.PackageName) =>
        JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            tag_name = tag, draft, prerelease = false, html_url = "https://github.com/sample-dev/AltaVex/releases/tag/" + tag,
            assets = new[]
            {
                new { name = ReleaseService.PackageName, browser_download_url = package },
                new { name = ReleaseService.PackageName + ".sha256", browser_download_url = Downloads + "sum" }
            }
        })).RootElement;

    [Fact]
    public void ReleasesNeedAStableVersionAndAddressesInTheRepository()
    {
        var release = ReleaseService.Parse(Release());
        Assert.Equal((new Version(1, 2, 3), "https://github.com/sample-dev/AltaVex/releases/tag/v1.2.3", Downloads + ReleaseService.PackageName, Downloads + "sum"),
            (release.Version, release.Page, release.Package, release.Checksum));
        Assert.Throws<InvalidDataException>(() => ReleaseService.Parse(Release(draft: true)));
        Assert.Throws<InvalidDataException>(() => ReleaseService.Parse(Release(tag: "v1.2-beta")));
        Assert.Throws<InvalidDataException>(() => ReleaseService.Parse(Release(package: "https://example.com/AltaVex.zip")));
        Assert.Throws<InvalidDataException>(() => ReleaseService.Https("http://github.com/sample-dev/AltaVex"));
        Assert.Throws<InvalidDataException>(() => ReleaseService.Https("https://user:secret@github.com/sample-dev/AltaVex"));
    }

    [Fact]
    public void SampleSyncCopiesTheEmbeddedSamplesAndKeepsTheUsersFiles()
    {
        using var temp = new TempDir();
        var plugin = typeof(SampleLibrary).Assembly;
        var folder = SampleLibrary.Resolve(plugin, temp.Combine("no-desktop.exe"), temp.Combine("samples"));
        var sample = Assert.Single(SampleLibrary.List(folder));
        Assert.Equal("study-sample.ghx", sample.Name);
        File.WriteAllText(temp.Combine("samples", "mine.gh"), "mine");
        File.WriteAllText(sample.Path, "edited");
        File.WriteAllText(Path.Combine(folder, ".catalog.json"), "{\"Version\":\"0.0.1\",\"Files\":[\"old.gh\",\"study-sample.ghx\"]}");
        File.WriteAllText(temp.Combine("samples", "old.gh"), "old");
        SampleLibrary.Resolve(plugin, temp.Combine("no-desktop.exe"), temp.Combine("samples"));
        Assert.Equal(["mine.gh", "study-sample.ghx"], SampleLibrary.List(folder).Select(s => s.Name));
        Assert.NotEqual("edited", File.ReadAllText(sample.Path));

        var first = SampleLibrary.WorkingCopy(sample.Path, temp.Combine("projects"));
        var second = SampleLibrary.WorkingCopy(sample.Path, temp.Combine("projects"));
        Assert.NotEqual(first, second);
        Assert.Equal(File.ReadAllText(sample.Path), File.ReadAllText(first));
        Assert.Throws<FileNotFoundException>(() => SampleLibrary.WorkingCopy(temp.Combine("samples", "gone.gh"), temp.Combine("projects")));
    }

    [Fact]
    public void SamplesFolderChoiceComesFromTheMenuAndPersists()
    {
        var read = new GH_Chunk("Object");
        read.SetString("SamplesFolder", "/home/user/samples");
        var samples = new SamplesComponent();
        samples.Read(read);
        var document = Show(null, (samples, 200, 100));
        using var menu = new ContextMenuStrip();
        Ui(() => samples.AppendMenuItems(menu));
        Assert.Equal(["Disable", "Choose personal samples folder...", "Use official samples", "Open samples folder"],
            menu.Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToArray());
        var official = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Use official samples");
        var written = new GH_Chunk("Object");
        Ui(() => samples.Write(written));
        Assert.Equal(("/home/user/samples", false), (written.GetString("SamplesFolder"), official.Checked));
        Ui(() => official.PerformClick());
        Ui(() => samples.Write(written));
        Assert.Equal(("", "Official samples selected.", "Official samples"), (written.GetString("SamplesFolder"), Ui(() => samples.Status), document.UndoServer.UndoNames.Single()));
    }

    [Fact]
    public void PortablePathPrefersTheConfiguredPathThenTheDesktopFolderBesideThePlugin()
    {
        Assert.Equal("/opt/AltaVex.exe", PortableDesktopPath.Resolve("  /opt/AltaVex.exe ", null));
        Assert.Equal(Path.Combine("/plugins", "AltaVex", "Desktop", "Telretec.AltaVex.Desktop.exe"), PortableDesktopPath.Resolve("", "/plugins/AltaVex/AltaVex.gha"));
        Assert.Throws<InvalidOperationException>(() => PortableDesktopPath.Resolve(" ", null));
    }
}
