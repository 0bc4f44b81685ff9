/*
 * Exercises the rules study evaluation rests on, through the pipe. Candidates must match the
 * slider domains exactly, the definition must not change after the study begins, cases have a time
 * limit, every output must arrive, and only one study may run at a time. SliderDomainTests checks
 * that ReadLiveDomain pulls a slider's range inward onto its value grid. Each rule test uses its
 * own host, and GapDocument supplies a small definition whose output can go missing.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Base;
using Telretec.AltaVex.Grasshopper.Plugin;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Plugin;

/// <summary>The rules the study jobs rest on, through the pipe.</summary>
public sealed class StudyRuleTests
{
    /// <summary>
    /// A candidate that lies on every grid and is used as the accepted baseline.
    /// </summary>
    static readonly (string, decimal)[] Valid = [("Width", 1.1m), ("Depth", 3m), ("Custom variable", 0.5m)];

    [Fact]
    public async Task CandidatesOutsideTheDomainOrIncompleteAreRefused()
    {
        using var host = new GrasshopperHost();
        var schema = await host.BeginAsync();

        // Width 1.5 is past the slider maximum of 1.4.
        var outside = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.EvaluateAsync(schema, ("Width", 1.5m), ("Depth", 3m), ("Custom variable", 0.5m)));
        // The custom variable is missing, so the candidate is incomplete.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.EvaluateAsync(schema, ("Width", 1.1m), ("Depth", 3m)));
        // The case is built directly so a key can be added to it; 30 is its time allowance,
        // against the 1 used in the timeout test.
        var valid = GrasshopperHost.Case(schema, 30, Valid);
        var extra = valid.Values.ToDictionary(v => v.Key, v => v.Value);
        extra["unknown"] = 1m;
        // A key the schema does not know refuses the whole case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Pipe.EvaluateStudyAsync(valid with { Values = extra }, host.Token));

        Assert.Contains("slider domains", outside.Message);
        // A refused candidate never touches the slider, which keeps its original 1.2.
        Assert.Equal(1.2m, host.Slider("Width"));
        // The host still evaluates a valid case after the refusals.
        Assert.Equal(CaseStatus.Completed, (await host.Pipe.EvaluateStudyAsync(valid, host.Token)).Status);
    }

    [Fact]
    public async Task AValueTheSliderCannotRepresentFailsTheCase()
    {
        using var host = new GrasshopperHost();
        var schema = await host.BeginAsync();

        // 1.25 lies within 1.0..1.4 but off the slider's 0.1 grid, so the slider cannot take it.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.EvaluateAsync(schema, ("Width", 1.25m), ("Depth", 3m), ("Custom variable", 0.5m)));

        Assert.Contains("cannot represent 1.25", error.Message);
    }

    [Fact]
    public async Task AChangedDefinitionIsRefused()
    {
        using var host = new GrasshopperHost();
        var schema = await host.Pipe.GetStudySchemaAsync(host.Token);
        // Beginning requires the current fingerprint.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Pipe.BeginStudyAsync("outdated", host.Token));
        await host.Pipe.BeginStudyAsync(schema.Fingerprint, host.Token);
        // This multiplication component computes Area in the sample.
        var area = host.Ui(() => host.Doc.Objects.OfType<MultiplicationComponent>().First());

        // Only locking the component counts as a change to the definition.
        host.Ui(() => area.Locked = true);
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.EvaluateAsync(schema, Valid));
        host.Ui(() => area.Locked = false);
        // Widening a slider's range also counts as a change, even though the candidate stays
        // valid.
        host.Ui(() => host.Doc.Objects.OfType<GH_NumberSlider>().Single(s => s.NickName == "Width").Slider.Maximum = 1.6m);
        var widened = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.EvaluateAsync(schema, Valid));

        Assert.Contains("changed during the study", changed.Message);
        Assert.Contains("changed during the study", widened.Message);
    }

    [Fact]
    public async Task ACaseOverItsTimeLimitTimesOutWithoutOutputs()
    {
        using var host = new GrasshopperHost();
        var schema = await host.BeginAsync();
        // A disabled document never solves, so outputs cannot arrive before the 1-second limit
        // runs out.
        host.Ui(() => host.Doc.Enabled = false);

        var result = await host.Pipe.EvaluateStudyAsync(
            GrasshopperHost.Case(schema, 1, Valid), host.Token);

        Assert.Equal(CaseStatus.TimedOut, result.Status);
        // Timed-out outputs are still listed, with null values.
        Assert.Null(result.Outputs["Area"]);
        Assert.Null(result.Outputs["Volume"]);
        Assert.Contains("time limit", result.Error);
    }

    [Fact]
    public async Task ACaseWithMissingOutputsFails()
    {
        // The host loads GapDocument instead of the sample.
        using var host = new GrasshopperHost(GapDocument);
        var schema = await host.BeginAsync();

        // x = 0 is dropped by Gap, so Result receives nothing.
        var result = await host.EvaluateAsync(schema, ("x", 0m));

        Assert.Equal(CaseStatus.Failed, result.Status);
        Assert.Null(result.Outputs["Result"]);
        Assert.Contains("Missing outputs: Result", result.Error);
    }

    [Fact]
    public async Task CasesNeedABegunStudyAndASecondStudyIsRefused()
    {
        using var host = new GrasshopperHost();
        var schema = await host.Pipe.GetStudySchemaAsync(host.Token);

        // Evaluating before beginning is refused.
        var early = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.EvaluateAsync(schema, Valid));
        await host.Pipe.BeginStudyAsync(schema.Fingerprint, host.Token);
        // A second begin is refused while a study is active, even with the accepted legacy
        // fingerprint.
        var second = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            host.Pipe.BeginStudyAsync(schema.LegacyFingerprint, host.Token));

        Assert.Contains("not ready", early.Message);
        Assert.Contains("Another study is active", second.Message);
    }

    /// <summary>Slider x (0, 1 or 2) into a Nexo Variable, whose value passes a gap that drops 0, into a Nexo Output.</summary>
    static GH_Document GapDocument()
    {
        var doc = new GH_Document();
        // An integer slider on 0..2 starting at 1.
        var slider = new GH_NumberSlider { NickName = "x" };
        (slider.Slider.Type, slider.Slider.Maximum, slider.Slider.Value) = (GH_SliderAccuracy.Integer, 2m, 1m);
        var variable = new SliderVariableComponent();
        var gap = new Gap();
        var output = new StudyOutputComponent();
        var connector = new ConnectorComponent();
        // Each object is added to the document before being wired, so its sources can be resolved.
        foreach (var item in new IGH_DocumentObject[] { slider, variable, gap, output, connector }) doc.AddObject(item, false);
        variable.Params.Input[0].AddSource(slider);
        gap.Params.Input[0].AddSource(variable.Params.Output[0]);
        output.Params.Input[0].AddSource(gap.Params.Output[0]);
        // The connector takes the variable's second output and the output component's second
        // output.
        connector.Params.Input[0].AddSource(variable.Params.Output[1]);
        connector.Params.Input[1].AddSource(output.Params.Output[1]);
        return doc;
    }

    /// <summary>
    /// Forwards its input except 0, so a chosen slider value can leave an output empty.
    /// </summary>
    sealed class Gap() : GH_Component("Gap", "Gap", "Passes its number on, except 0.", "Test", "Test")
    {
        public override Guid ComponentGuid => new("0E5B7C1A-3F0D-4C55-9B64-7A2D6E1F0C01");
        protected override void RegisterInputParams(GH_InputParamManager p) => p.AddNumberParameter("X", "X", "", GH_ParamAccess.item);
        protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddNumberParameter("Y", "Y", "", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess da)
        {
            double x = 0;
            // Nothing is set when reading fails or x is 0, which leaves the output without data.
            if (da.GetData(0, ref x) && x != 0) da.SetData(0, x);
        }
    }
}

public sealed class SliderDomainTests
{
    /// <summary>
    /// Builds a slider with the given accuracy, decimal places and range.
    /// </summary>
    static GH_NumberSlider Slider(GH_SliderAccuracy type, int places, double min, double max)
    {
        var slider = new GH_NumberSlider();
        (slider.Slider.Type, slider.Slider.DecimalPlaces, slider.Slider.Minimum, slider.Slider.Maximum) = (type, places, (decimal)min, (decimal)max);
        return slider;
    }

    /// <summary>
    /// Carries a dummy 0..0 range, so the domain under test comes from the slider alone.
    /// </summary>
    static readonly StudyVariable Metadata = new("key", "Name", 0, 0, 1);

    /// <summary>
    /// An Integer slider on 0.5..4.5 snaps to 1..4 with step 1, ignoring its 3 decimal places. An
    /// OddInteger slider on 0..10 snaps to 1..9 with step 2.
    /// </summary>
    [Theory]
    [InlineData(GH_SliderAccuracy.Integer, 3, 0.5, 4.5, 1, 4, 1)]
    [InlineData(GH_SliderAccuracy.OddInteger, 0, 0, 10, 1, 9, 2)]
    public void ReadLiveDomainSnapsTheRangeInwardOntoTheSliderGrid(GH_SliderAccuracy type, int places, double min, double max, double snappedMin, double snappedMax, double step)
    {
        var domain = SliderVariableComponent.ReadLiveDomain(Slider(type, places, min, max), Metadata);

        Assert.Equal(((decimal)snappedMin, (decimal)snappedMax, (decimal)step), (domain.Minimum, domain.Maximum, domain.Step));
    }

    /// <summary>
    /// 2 to 2.9 holds no odd integer, so nothing remains after snapping inward.
    /// </summary>
    [Fact]
    public void ReadLiveDomainRefusesARangeNarrowerThanOneStep() =>
        Assert.Throws<InvalidOperationException>(() => SliderVariableComponent.ReadLiveDomain(Slider(GH_SliderAccuracy.OddInteger, 0, 2, 2.9), Metadata));
}
