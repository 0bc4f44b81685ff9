/*
 * Calls each pipe job as the desktop program does, against the sample Grasshopper document that
 * GrasshopperHost loads in this process. The jobs covered are the study schema, project binding,
 * study begin, evaluate and end, completion copies, heartbeat, and the legacy schema and evaluate.
 * Document state such as sliders and the connector is read through Ui, which runs code on the
 * host's UI thread. A fresh host per test keeps slider positions and running studies from leaking
 * between tests.
 */
using GH_IO.Serialization;
using Rhino.FileIO;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Domain;
using Telretec.AltaVex.Grasshopper.Plugin;
using Telretec.AltaVex.Protocol;
using Telretec.AltaVex.Tests.Core;
using Xunit;

namespace Telretec.AltaVex.Tests.Plugin;

/// <summary>Each job of the pipe server, called as the desktop program calls it, on the sample.</summary>
public sealed class PipeJobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own host, and Dispose
    /// releases it.
    /// </summary>
    readonly GrasshopperHost _host = new();
    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task StudySchemaDescribesTheSample()
    {
        var schema = await _host.Pipe.GetStudySchemaAsync(_host.Token);

        var width = schema.Variables.Single(v => v.Name == "Width");
        // Width runs from 1.0 to 1.4 in steps of 0.1, which is 5 values. Depth runs from 2 to 4 in
        // steps of 1, which is 3.
        Assert.Equal((1.0m, 1.4m, 0.1m, "m", 5L), (width.Minimum, width.Maximum, width.Step, width.Unit, width.Count));
        var depth = schema.Variables.Single(v => v.Name == "Depth");
        Assert.Equal((2m, 4m, 1m, 3L), (depth.Minimum, depth.Maximum, depth.Step, depth.Count));
        var custom = schema.Variables.Single(v => v.Name == "Custom variable");
        Assert.Equal(new[] { 0.3m, 0.5m, 0.8m }, custom.Values);
        Assert.Equal(3, schema.Variables.Count);
        Assert.Equal(new[] { "Area", "Volume" }, schema.Outputs);
        Assert.Equal(new[] { "Model" }, schema.Shapes);
        Assert.Equal("View", Assert.Single(schema.Captures).Name);
        Assert.Equal("Sample study", schema.ProjectName);
        Assert.True(schema.SupportsCompletion);
    }

    [Fact]
    public async Task StudyBindLinksTheProjectAndRefusesAStaleFingerprint()
    {
        var schema = await _host.Pipe.GetStudySchemaAsync(_host.Token);
        var project = new StudyProjectLink(Guid.NewGuid(), Path.Combine(_host.Temp, "project"));

        // Binding succeeds only with the schema's current fingerprint.
        await _host.Pipe.BindProjectAsync(new StudyProjectBinding(project, schema.Fingerprint), _host.Token);

        // The link shows both in the schema and on the connector in the document.
        Assert.Equal(project, (await _host.Pipe.GetStudySchemaAsync(_host.Token)).Project);
        Assert.Equal(project, _host.Ui(() => _host.Connector.Project));
        var other = new StudyProjectLink(Guid.NewGuid(), Path.Combine(_host.Temp, "other"));
        // A stale fingerprint is refused, and the earlier link stays as it was.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _host.Pipe.BindProjectAsync(new StudyProjectBinding(other, "stale"), _host.Token));
        Assert.Equal(project, _host.Ui(() => _host.Connector.Project));
        // A study saved in the linked folder, with its baseline copy, is verified as the previous model.
        var linked = await _host.Pipe.GetStudySchemaAsync(_host.Token);
        Studies.Write(project.Folder, new StudySession(2, Guid.NewGuid(), linked, new StudyOptions()));
        // The study is not running, so completion may prepare its copies now.
        await _host.Pipe.PrepareCompletionAsync(new StudyCompletionRequest(project.Folder, linked.Fingerprint, ClosingHost: false, Baseline: true), _host.Token);
        Assert.Equal(linked.Fingerprint, (await _host.Pipe.GetStudySchemaAsync(_host.Token)).VerifiedPreviousFingerprint);
    }

    [Fact]
    public async Task StudyBeginStartsTheStudy()
    {
        Assert.False(_host.Ui(() => _host.Connector.IsStudyRunning));

        await _host.BeginAsync();

        // Beginning sets the document's runtime state to "Running".
        Assert.Equal("Running", _host.Ui(() => StudyRuntime.For(_host.Doc).State));
        Assert.True(_host.Ui(() => _host.Connector.IsStudyRunning));
    }

    [Fact]
    public async Task StudyEvaluateAppliesTheCandidateAndCollectsResults()
    {
        var schema = await _host.BeginAsync();

        // Every value lies on its slider's grid or in its list.
        var result = await _host.EvaluateAsync(schema, ("Width", 1.4m), ("Depth", 2m), ("Custom variable", 0.8m));

        Assert.Equal(CaseStatus.Completed, result.Status);
        Assert.Null(result.Error);
        // The sliders really moved to the candidate's values.
        Assert.Equal((1.4m, 2m, 0.8m), (_host.Slider("Width"), _host.Slider("Depth"), _host.Custom));
        // Area is Width × Depth = 1.4 × 2 = 2.8, and Volume is Area × Custom = 2.8 × 0.8 = 2.24,
        // compared to 9 places.
        Assert.Equal(2.8, result.Outputs["Area"]!.Value, 9);
        Assert.Equal(2.24, result.Outputs["Volume"]!.Value, 9);
        var mesh = Assert.Single(result.Shapes);
        // A box gives 8 vertices and 6 faces.
        Assert.Equal((8, 6), (mesh.Vertices.Length, mesh.Faces.Length));
        // The box's far corner is (Width / 2, Depth / 2, Custom).
        Assert.Equal(new[] { 0.7, 1, 0.8 }, new[] { 0, 1, 2 }.Select(i => Math.Round(mesh.Vertices.Max(v => v[i]), 6)));
        var image = Assert.Single(result.Images);
        // The capture starts with the standard PNG signature bytes.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Png.Take(4));
    }

    [Fact]
    public async Task StudyEndRestoresTheOriginalInputs()
    {
        var schema = await _host.BeginAsync();
        await _host.EvaluateAsync(schema, ("Width", 1.0m), ("Depth", 4m), ("Custom variable", 0.5m));

        await _host.Pipe.EndStudyAsync(_host.Token);

        // Ending restores the sliders to the values they had before the study began (1.2, 3, 0.3),
        // whatever was evaluated.
        Assert.Equal((1.2m, 3m, 0.3m), (_host.Slider("Width"), _host.Slider("Depth"), _host.Custom));
        Assert.False(_host.Ui(() => _host.Connector.IsStudyRunning));
    }

    [Fact]
    public async Task StudyCompletionSavesModelCopiesAfterTheStudyEnds()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_host.Temp, "study")).FullName;
        // A study.json marks the folder as a saved study; the unsaved folder below lacks one and
        // is refused.
        File.WriteAllText(Path.Combine(folder, "study.json"), "{}");
        var schema = await _host.BeginAsync();
        var request = new StudyCompletionRequest(folder, schema.Fingerprint, ClosingHost: false);
        // Completion is refused while a study is still running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.Pipe.PrepareCompletionAsync(request, _host.Token));
        await _host.Pipe.EndStudyAsync(_host.Token);

        var ready = await _host.Pipe.PrepareCompletionAsync(request, _host.Token);

        // Copies go under model-backups/completion inside the results folder.
        var saved = Path.Combine(folder, "model-backups", "completion");
        Assert.Equal(Path.Combine(saved, "model.3dm"), ready.RhinoFile);
        Assert.Equal(Path.Combine(saved, "definition.gh"), ready.GrasshopperFile);
        // Both copies must load back as valid Rhino and Grasshopper files.
        Assert.NotNull(File3dm.Read(ready.RhinoFile));
        Assert.True(new GH_Archive().ReadFromFile(ready.GrasshopperFile));
        // Rhino runs inside the test process, so the host id is this process's own id.
        Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, ready.HostProcessId);
        var unsaved = Directory.CreateDirectory(Path.Combine(_host.Temp, "unsaved")).FullName;
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _host.Pipe.PrepareCompletionAsync(request with { ResultsFolder = unsaved }, _host.Token));
    }

    [Fact]
    public async Task HeartbeatReportsAReadyWorker()
    {
        var heartbeat = await _host.Pipe.GetHeartbeatAsync(_host.Token);

        Assert.True(heartbeat.Ready);
        // The worker id is "gh-" followed by the document id in "N" form, 32 hex digits without
        // hyphens.
        Assert.Equal("gh-" + _host.Doc.DocumentID.ToString("N"), heartbeat.WorkerId);
    }

    [Fact]
    public async Task LegacySchemaListsTheDecisionVariableAndResponses()
    {
        var schema = await _host.Pipe.GetSchemaAsync(_host.Token);

        var x1 = Assert.Single(schema.Variables);
        // The legacy schema exposes a single continuous decision variable on 0..1.
        Assert.Equal(("x1", "Size", VariableType.Continuous, 0.0, 1.0), (x1.Key, x1.Name, x1.Type, x1.Minimum, x1.Maximum));
        Assert.Equal(new[] { "f1", "g1" }, schema.Responses.Select(r => r.Key));
        Assert.Equal(("Size objective", "Objective"), (schema.Responses[0].Name, schema.Responses[0].Role));
        var g1 = schema.Responses[1];
        // The constraint response requires g1 ≤ 0.5.
        Assert.Equal(("Size limit", "Constraint", "<=", 0.5), (g1.Name, g1.Role, g1.Relation, g1.Threshold));
    }

    [Fact]
    public async Task LegacyEvaluateReportsObjectiveAndConstraintViolation()
    {
        var request = new EvaluateCandidateMessage(Guid.NewGuid(), Guid.NewGuid(), new Dictionary<string, object> { ["x1"] = 0.7 });

        var result = await _host.Pipe.EvaluateAsync(request, _host.Token);

        Assert.Equal(EvaluationStatus.Completed, result.Status);
        Assert.Equal(request.CandidateId, result.CandidateId);
        // The objective equals x1 itself, so it is 0.7.
        Assert.Equal(0.7, result.Objectives["Size objective"], 9);
        // The violation is the amount above the limit: 0.7 − 0.5 = 0.2.
        Assert.Equal(0.2, result.ConstraintViolations["Size limit"], 9);
    }
}
