using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Telretec.AltaVex.Grasshopper;
using Telretec.AltaVex.Grasshopper.Plugin;
using Telretec.AltaVex.Protocol;
using Xunit;

// The pipe name is fixed, so only one document may serve at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telretec.AltaVex.Tests.Plugin;

/// <summary>
/// One open Grasshopper document (the sample unless another is built) served over the real pipe,
/// the desktop program's pipe client, and a temp folder that also holds the project links.
/// </summary>
sealed class GrasshopperHost : IDisposable
{
    readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly CancellationTokenSource _timeout = new(TimeSpan.FromSeconds(60));

    public GrasshopperHost(Func<GH_Document> build = null)
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
        Instances.ComponentServer.LoadAssembly(typeof(ConnectorComponent).Assembly);
        Doc = UiThread.Invoke(() =>
        {
            var doc = build?.Invoke() ?? OpenSample();
            Instances.DocumentServer.AddDocument(doc);
            doc.NewSolution(true);
            return doc;
        });
    }

    public string Temp { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "altavex-gh-" + Guid.NewGuid().ToString("N"))).FullName;
    public GH_Document Doc { get; }
    public GrasshopperNamedPipeConnector Pipe { get; } = new();
    /// <summary>Bounds every pipe call of a test.</summary>
    public CancellationToken Token => _timeout.Token;

    static GH_Document OpenSample()
    {
        var io = new GH_DocumentIO();
        Assert.True(io.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "study-sample.ghx")));
        return io.Document;
    }

    public T Ui<T>(Func<T> read) => UiThread.Invoke(read);
    public void Ui(Action action) => UiThread.Invoke(action);
    public decimal Slider(string name) => Ui(() => Doc.Objects.OfType<GH_NumberSlider>().Single(s => s.NickName == name).CurrentValue);
    public decimal Custom => Ui(() => Doc.Objects.OfType<CustomVariableComponent>().Single().CurrentValue);
    public ConnectorComponent Connector => Doc.Objects.OfType<ConnectorComponent>().Single();

    public async Task<StudySchema> BeginAsync()
    {
        var schema = await Pipe.GetStudySchemaAsync(Token);
        await Pipe.BeginStudyAsync(schema.Fingerprint, Token);
        return schema;
    }

    /// <summary>A case giving each named variable its value.</summary>
    public static StudyCandidate Case(StudySchema schema, int timeoutSeconds, params (string Name, decimal Value)[] values) =>
        new(Guid.NewGuid(), 0, Guid.NewGuid(), values.ToDictionary(v => schema.Variables.Single(x => x.Name == v.Name).Key, v => v.Value), timeoutSeconds);

    public Task<StudyResult> EvaluateAsync(StudySchema schema, params (string Name, decimal Value)[] values) =>
        Pipe.EvaluateStudyAsync(Case(schema, 30, values), Token);

    public void Dispose()
    {
        UiThread.Invoke(() => Instances.DocumentServer.RemoveDocument(Doc));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _timeout.Dispose();
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }
}
