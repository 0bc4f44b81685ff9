using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Grasshopper.Plugin;
using Telretec.AltaVex.Protocol;
using Telretec.AltaVex.Tests.Core;
using Xunit;
using static Telretec.AltaVex.Tests.Window.HostWindow;

namespace Telretec.AltaVex.Tests.Window;

/// <summary>What a user does with each component in the host window.</summary>
public sealed class CanvasJobTests : IDisposable
{
    public void Dispose() => Ui(Close);

    static void Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    static void Set(IGH_Param param, IGH_Goo value) => ((GH_Param)param).PersistentData.Add(value);

    [Fact]
    public void CustomVariableIsDraggedAlongItsRailAndEditedInItsDialog()
    {
        var custom = new CustomVariableComponent();
        var document = Show(null, (custom, 200, 100));
        var bounds = Ui(() => custom.Attributes.Bounds);
        var rail = CustomVariableAppearance.Rail(new RectangleF(bounds.Left + 8, bounds.Bottom - 94, bounds.Width - 16, 88));
        Mouse("OnMouseDown", new PointF(rail.Left + 2, Center(rail).Y));
        Mouse("OnMouseMove", Center(rail));
        Mouse("OnMouseMove", new PointF(rail.Right + 40, Center(rail).Y));
        Mouse("OnMouseUp", new PointF(rail.Right + 40, Center(rail).Y));
        Assert.Equal(0.8m, Ui(() => custom.CurrentValue));
        Assert.Equal(["Select custom value"], Ui(() => document.UndoServer.UndoNames));

        MouseAndGo("OnMouseDoubleClick", new PointF(bounds.Left + 30, bounds.Top + 12));
        var editor = WaitFor<CustomVariableEditor>();
        Ui(() =>
        {
            editor.NameInput.Text = "Height";
            editor.UnitInput.Text = "m";
            editor.ValuesInput.Text = "0.3\n0.8; 1.2";
            editor.SaveValuesButton.PerformClick();
        });
        Until(() => Ui(() => editor.IsDisposed));
        var definition = Ui(() => custom.Definition);
        Assert.Equal(("Height", "m", 0.8m), (definition.Name, definition.Unit, Ui(() => custom.CurrentValue)));
        Assert.Equal([0.3m, 0.8m, 1.2m], definition.Values);
        var copy = Reload(custom);
        Assert.Equal(("Height", 0.8m), (copy.VariableName, copy.CurrentValue));
        Assert.Equal(definition.Values, copy.Definition.Values);
    }

    [Fact]
    public void NexoVariableRegistersOnlyASliderWiredStraightIn()
    {
        var slider = new GH_NumberSlider { NickName = "Span" };
        (slider.Slider.DecimalPlaces, slider.Slider.Minimum, slider.Slider.Maximum, slider.Slider.Value) = (2, 0.123m, 9.876m, 1m);
        var expression = new GH_NumberSlider { NickName = "Twice", Expression = "x*2" };
        var product = new MultiplicationComponent();
        Set(product.Params.Input[0], new GH_Number(2));
        Set(product.Params.Input[1], new GH_Number(3));
        SliderVariableComponent fromSlider = new(), fromExpression = new(), fromProduct = new();
        var document = Show(_ =>
        {
            fromSlider.Params.Input[0].AddSource(slider);
            fromExpression.Params.Input[0].AddSource(expression);
            fromProduct.Params.Input[0].AddSource(product.Params.Output[0]);
        }, (slider, 0, 0), (expression, 0, 120), (product, 0, 240), (fromSlider, 320, 0), (fromExpression, 320, 120), (fromProduct, 320, 240));
        var domain = Ui(() => StudyRuntime.For(document).VariableDefinition(fromSlider.InstanceGuid));
        Assert.Equal(("Span", 0.13m, 9.87m, 0.01m), (domain.Name, domain.Minimum, domain.Maximum, domain.Step));
        Assert.Equal(["Slider expressions are not supported."], Ui(() => fromExpression.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        Assert.Equal(["Connect one number slider directly."], Ui(() => fromProduct.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
    }

    [Fact]
    public async Task ConnectorButtonFollowsTheStudyAndOpensTheDesktop()
    {
        var slider = new GH_NumberSlider { NickName = "Width" };
        var variable = new SliderVariableComponent();
        var output = new StudyOutputComponent();
        var connector = new ConnectorComponent();
        var document = Show(_ =>
        {
            variable.Params.Input[0].AddSource(slider);
            output.Params.Input[0].AddSource(variable.Params.Output[0]);
            connector.Params.Input[0].AddSource(variable.Params.Output[1]);
            connector.Params.Input[1].AddSource(output.Params.Output[1]);
        }, (slider, 0, 0), (variable, 260, 0), (output, 480, 0), (connector, 760, 40));
        Assert.True(Ui(() => connector.CanOpen));
        var bounds = Ui(() => connector.Attributes.Bounds);
        Click(new PointF(bounds.Left + bounds.Width / 2, bounds.Bottom - 15));
        Assert.Equal(["This study release supports Windows."], Ui(() => connector.RuntimeMessages(GH_RuntimeMessageLevel.Error)));

        var runtime = StudyRuntime.For(document);
        await runtime.BeginAsync((await StudyRuntime.OnUi(runtime.Schema)).Fingerprint);
        Assert.True(Ui(() => connector.IsStudyRunning));
        await runtime.EndAsync();
        Ui(() => { connector.Params.Input[1].RemoveAllSources(); document.NewSolution(false); });
        Assert.False(Ui(() => connector.CanOpen));
        Ui(() => { Set(connector.Params.Input[4], new GH_Boolean(false)); ((GH_Param)connector.Params.Input[4]).PersistentData.RemoveAt(0); connector.ExpireSolution(true); });
        Assert.Equal("Disabled", Ui(() => connector.Message));
    }

    [Fact]
    public void ScreenshotSavesTheActiveViewportFromItsButton()
    {
        var screenshot = new ScreenshotComponent();
        Show(null, (screenshot, 100, 100));
        Assert.Equal("Save a viewport", Ui(() => screenshot.Message));
        var bounds = Ui(() => screenshot.Attributes.Bounds);
        Click(new PointF(bounds.Left + bounds.Width / 2, bounds.Bottom - 15));
        Assert.Equal("Viewport saved", Ui(() => screenshot.Message));
        var copy = Reload(screenshot);
        copy.ValidateSaved();
        Assert.Equal(Ui(() => screenshot.Definition.SettingsHash), copy.Definition.SettingsHash);
    }

    [Fact]
    public void RunResultsAnalysisReadsItsFolderOrOpensAChosenRegisteredStudy()
    {
        using var temp = new TempDir();
        using var data = new DataHome(temp.Combine("data"));
        var folder = temp.Combine("study");
        Studies.Write(folder, Studies.Session("Bridge", new StudyVariable("w", "Width", 0, 1, 0.5m)), cases: 1);
        ProjectLinks.Save(Guid.NewGuid(), "bridge.gh", new StudyProjectLink(Guid.NewGuid(), folder));
        RunResultsAnalysisComponent given = new(), empty = new(), picker = new();
        Set(given.Params.Input[0], new GH_String(folder));
        Set(empty.Params.Input[0], new GH_String(temp.Combine("nothing")));
        Show(null, (given, 0, 0), (empty, 0, 120), (picker, 0, 240));
        Assert.Equal(("Ready", "Not ready", "Choose project"), Ui(() => (given.Message, empty.Message, picker.Message)));

        Assert.Equal("Choose project…", Ui(() => picker.ActionLabel));
        var bounds = Ui(() => picker.Attributes.Bounds);
        var button = new PointF(bounds.Left + bounds.Width / 2, bounds.Bottom - 15);
        Mouse("OnMouseDown", button);
        MouseAndGo("OnMouseUp", button);
        var dialog = WaitFor<Form>(f => f.Text == "Choose a AltaVex study");
        Ui(() =>
        {
            var list = dialog.Controls.OfType<ListBox>().Single();
            Assert.Equal([SavedStudyCatalog.Read(folder).Label], list.Items.Cast<SavedStudyInfo>().Select(s => s.Label));
            list.SelectedIndex = 0;
            ((Button)dialog.AcceptButton).PerformClick();
        });
        Until(() => Ui(() => picker.Message) == "Open failed");
        Assert.Equal(["This study release supports Windows."], Ui(() => picker.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
    }

    [Fact]
    public void CommunityTileHighlightsItsButtonsAndReportsTheUpdateCheck()
    {
        var community = new CommunityComponent();
        Show(null, (community, 200, 100));
        var update = CommunityAppearance.Button(Ui(() => community.Attributes.Bounds), 2);
        var inside = new PointF(update.Right - 40, update.Top + 4);
        Color Fill() => Ui(() =>
        {
            using var bitmap = new Bitmap(Canvas.Width, Canvas.Height);
            Canvas.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            return bitmap.GetPixel((int)(inside.X + Canvas.Viewport.Tx), (int)(inside.Y + Canvas.Viewport.Ty));
        });
        var plain = Fill();
        Mouse("OnMouseMove", Center(update));
        Assert.NotEqual(plain.ToArgb(), Fill().ToArgb());

        Click(Center(update));
        var report = WaitFor<Form>(f => f.Text == "AltaVex Community");
        Assert.True(Ui(() => community.Checking));
        Ui(() => report.Close());
        Until(() => !Ui(() => community.Checking));
    }

    [Fact]
    public void SamplesTileOpensAWorkingCopyOfTheEmbeddedSample()
    {
        using var temp = new TempDir();
        using var data = new DataHome(temp.Combine("data"));
        var samples = new SamplesComponent();
        Show(null, (samples, 200, 100));
        Click(Center(SamplesAppearance.Button(Ui(() => samples.Attributes.Bounds), 0)));
        Until(() => Ui(() => samples.Status) == "1 samples available. Choose one to open.");
        var browser = typeof(SamplesComponent).GetField("_samples", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(samples);
        var menu = (ContextMenuStrip)browser.GetType().GetField("_menu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(browser);
        Assert.Equal(["study-sample.ghx"], Ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray()));
        Ui(() => menu.Items[0].PerformClick());
        var opened = Ui(() => Canvas.Document);
        try
        {
            Assert.StartsWith("study-sample-", opened.DisplayName);
            Assert.Equal(20, opened.Objects.Count);
            Assert.Equal("Opened an editable copy. Your saved work is kept separately.", Ui(() => samples.Status));
        }
        finally { File.Delete(opened.FilePath); }
        // A sample the editor cannot open is reported, and its working copy is removed.
        var mine = Directory.CreateDirectory(temp.Combine("mine")).FullName;
        File.WriteAllText(Path.Combine(mine, "broken.gh"), "not a definition");
        Ui(() => { var chooser = (SampleBrowser)browser; chooser.FolderOverride = mine; chooser.Toggle(); chooser.Choose(0); });
        Assert.Equal(("Could not open the sample. Check its format and required plugins.", true), Ui(() => (samples.Status, samples.Failed)));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(opened.FilePath)!, "broken-*"));
    }

    [Fact]
    public void InstallerOutputsItsStatusAndThePortableAppPath()
    {
        var installer = new InstallerComponent();
        Show(null, (installer, 100, 100));
        var outputs = Ui(() => installer.Params.Output.Select(p => p.VolatileData.AllData(true).Single().ToString()).ToArray());
        Assert.Equal("Copy the entire output folder, including Desktop. Online installation is deferred.", outputs[0]);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(InstallerComponent).Assembly.Location)!, "Desktop", "Telretec.AltaVex.Desktop.exe"), outputs[1]);
    }

    [Fact]
    public void PluginLoadsWithItsDescriptionAndTheNexoTab()
    {
        _ = Canvas;
        var info = Instances.ComponentServer.FindAssemblyByObject(new ConnectorComponent().ComponentGuid);
        Assert.Equal(("AltaVex", "0.1.0", typeof(ConnectorComponent).Assembly.Location), (info.Name, info.Version, info.Location));
        Assert.Equal("Nexo", Instances.ComponentServer.GetCategoryShortName("AltaVex"));
        Assert.NotNull(Instances.ComponentServer.GetCategoryIcon("AltaVex"));
    }
}
