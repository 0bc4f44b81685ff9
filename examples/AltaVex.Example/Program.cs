using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Grasshopper;
using Telretec.AltaVex.Protocol;

// host [definition]           plays Grasshopper: loads the plug-in, opens the definition, serves the pipe
// study <folder>              plays the desktop program: runs every combination and saves the study
// complete <folder>           asks the host for completion copies of a saved study's models
// evaluate key=value...       prints the heartbeat and legacy schema and runs one legacy evaluation
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
try
{
    return args.FirstOrDefault() switch
    {
        "host" => Host(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "study-sample.ghx")),
        "study" when args.Length == 2 => await Study(Path.GetFullPath(args[1])),
        "complete" when args.Length == 2 => await Complete(Path.GetFullPath(args[1])),
        "evaluate" => await Evaluate(args.Skip(1)),
        _ => Usage()
    };
}
catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or TimeoutException or OperationCanceledException or JsonException)
{
    Console.Error.WriteLine("error: " + ex.Message);
    return 1;
}

static int Usage()
{
    Console.Error.WriteLine("usage: altavex-example host [definition] | study <folder> | complete <folder> | evaluate key=value...");
    return 2;
}

static int Host(string definition)
{
    // Grasshopper loads a plug-in from its file: priority classes, assembly info, then its components.
    var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telretec.AltaVex.Grasshopper.dll"));
    if (!Instances.ComponentServer.LoadAssembly(plugin)) throw new InvalidOperationException("The plug-in refused to load.");
    var library = Instances.ComponentServer.FindAssemblyByObject(new Guid("DB1F4918-293B-4D27-B35F-09AE7AF67112"));
    Console.WriteLine($"loaded {library?.Name} {library?.Version} from {library?.Location}");
    UiThread.Invoke(() =>
    {
        var editor = new GH_DocumentEditor();
        if (!editor.ScriptAccess_OpenDocument(definition)) throw new InvalidDataException("Could not open " + definition);
        var document = editor.Canvas.Document;
        foreach (var item in document.Objects.OfType<IGH_ActiveObject>())
            foreach (var level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
                foreach (var message in item.RuntimeMessages(level)) Console.WriteLine($"  {item.NickName}: {level}: {message}");
        Console.WriteLine($"opened {document.DisplayName} with {document.Objects.Count} objects; serving pipe {ConnectorProtocol.DefaultPipeName} until the window closes");
        System.Windows.Forms.Application.Run(editor);
        foreach (var open in Instances.DocumentServer.Documents.ToArray()) Instances.DocumentServer.RemoveDocument(open);
    });
    return 0;
}

async Task<int> Study(string folder)
{
    var connector = new GrasshopperNamedPipeConnector();
    var live = await connector.GetStudySchemaAsync();
    var manifest = Path.Combine(folder, "study.json");
    var earlier = File.Exists(manifest) ? JsonSerializer.Deserialize<StudySession>(File.ReadAllText(manifest), json) : null;
    var project = new StudyProjectLink(earlier?.Schema.Project?.ProjectId ?? Guid.NewGuid(), folder);
    await connector.BindProjectAsync(new StudyProjectBinding(project, live.Fingerprint));
    var schema = await connector.GetStudySchemaAsync();
    Console.WriteLine($"study of {schema.DocumentName}: {string.Join(", ", schema.Variables.Select(v => $"{v.Name} ({v.Count})"))} -> {string.Join(", ", schema.Outputs)}");
    Directory.CreateDirectory(Path.Combine(folder, "cases"));
    var studyId = Guid.NewGuid();
    long total = schema.Variables.Aggregate(1L, (count, variable) => count * variable.Count);
    var reports = new List<StudyCaseReport>();
    var started = DateTimeOffset.UtcNow;
    await connector.BeginStudyAsync(schema.Fingerprint);
    try
    {
        for (long index = 0; index < total; index++)
        {
            // Mixed-radix counting: the first variable changes fastest.
            var values = new Dictionary<string, decimal>();
            long rest = index;
            foreach (var variable in schema.Variables) { values[variable.Key] = variable.ValueAt(rest % variable.Count); rest /= variable.Count; }
            var candidate = new StudyCandidate(studyId, index, Guid.NewGuid(), values, 60);
            var result = await connector.EvaluateStudyAsync(candidate);
            reports.Add(new StudyCaseReport(candidate, result));
            File.WriteAllText(Path.Combine(folder, "cases", $"{index:D6}.json"), JsonSerializer.Serialize(reports[^1], json));
            Console.WriteLine($"case {index + 1}/{total} {result.Status}: " +
                string.Join(", ", schema.Variables.Select(v => $"{v.Name}={values[v.Key]}")) + " -> " +
                string.Join(", ", result.Outputs.Select(o => $"{o.Key}={o.Value?.ToString("G6") ?? "none"}")) +
                $"; {result.Shapes.Count} meshes, {result.Images?.Count ?? 0} images" + (result.Error is null ? "" : "; " + result.Error));
        }
    }
    finally { await connector.EndStudyAsync(); }
    var session = new StudySession(2, studyId, schema, new StudyOptions(), total, reports.Count(r => r.Result.Status != CaseStatus.Completed),
        (DateTimeOffset.UtcNow - started).TotalSeconds, "Completed");
    File.WriteAllText(manifest, JsonSerializer.Serialize(session, json));
    Console.WriteLine(JsonSerializer.Serialize(StudyReportSummary.Create(session, reports), json));
    Console.WriteLine(SavedStudyCatalog.Read(folder).Label);
    return 0;
}

async Task<int> Complete(string folder)
{
    var session = JsonSerializer.Deserialize<StudySession>(File.ReadAllText(Path.Combine(folder, "study.json")), json)
        ?? throw new InvalidDataException("The study manifest is empty.");
    var ready = await new GrasshopperNamedPipeConnector().PrepareCompletionAsync(
        new StudyCompletionRequest(folder, session.Schema.Fingerprint, ClosingHost: false));
    Console.WriteLine(JsonSerializer.Serialize(ready, json));
    return 0;
}

async Task<int> Evaluate(IEnumerable<string> assignments)
{
    var connector = new GrasshopperNamedPipeConnector();
    Console.WriteLine(JsonSerializer.Serialize(await connector.GetHeartbeatAsync(), json));
    Console.WriteLine(JsonSerializer.Serialize(await connector.GetSchemaAsync(), json));
    var values = assignments.Select(a => a.Split(['='], 2)).ToDictionary(p => p[0],
        p => (object)double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
    var result = await connector.EvaluateAsync(new EvaluateCandidateMessage(Guid.NewGuid(), Guid.NewGuid(), values));
    Console.WriteLine(JsonSerializer.Serialize(result, json));
    return result.Status == Telretec.AltaVex.Domain.EvaluationStatus.Completed ? 0 : 1;
}
