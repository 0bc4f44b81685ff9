/*
 * Keeps one runtime per Grasshopper document to drive a parametric study. Connector components
 * register variable, output and shape components, and Configure picks which of them are active.
 * Schema then validates them and fingerprints the model from hashed parts: the definition, the
 * external revision, units and referenced Rhino geometry. BeginAsync freezes that schema and
 * records the original inputs. Each EvaluateAsync sets a candidate's values in a scheduled
 * solution, and OnSolutionEnd turns the finished solve into the awaited result. EndAsync restores
 * the inputs, and PrepareCompletionAsync saves verified copies of the model and definition once
 * the study has stopped.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal sealed class StudyRuntime
{
    /// <summary>
    /// Maps document IDs to runtimes. For creates an entry on first use and Release removes it, so
    /// each document has at most one runtime and one SolutionEnd subscription at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, StudyRuntime> Instances = new();
    /// <summary>
    /// Bindings keyed by the registering component's InstanceGuid. Registrations that Configure did
    /// not select stay here but are filtered out by ActiveVariables.
    /// </summary>
    private readonly Dictionary<Guid, Binding> _variables = new();
    /// <summary>
    /// Holds the value each output component reported in its last solve. EvaluateAsync clears it
    /// after applying a candidate, so OnSolutionEnd sees only values from the new solve.
    /// </summary>
    private readonly Dictionary<Guid, (GH_Component Component, string Name, double Value)> _outputs = new();
    private readonly Dictionary<Guid, (GH_Component Component, string Name, MeshData[] Meshes)> _shapes = new();
    /// <summary>
    /// Holds the setter and value captured for each active variable at the first BeginAsync.
    /// EndAsync replays them to put the inputs back.
    /// </summary>
    private readonly Dictionary<Guid, (Action<decimal> Set, decimal Value)> _originals = new();
    private readonly GH_Document _doc;
    /// <summary>
    /// Non-null while a study runs. It is compared with the recomputed fingerprint before and after
    /// every case.
    /// </summary>
    private string _fingerprint;
    /// <summary>
    /// Schema captured at begin. Its output and shape names define the keys and the missing-output
    /// checks of every result.
    /// </summary>
    private StudySchema _frozen;
    private StudyCandidate _candidate;
    /// <summary>
    /// Non-null while a case is in flight. That blocks BeginAsync, EndAsync, PrepareCompletionAsync
    /// and another EvaluateAsync.
    /// </summary>
    private TaskCompletionSource<StudyResult> _completion;
    /// <summary>
    /// Set only after the scheduled callback has pushed the candidate values, so a SolutionEnd from
    /// any earlier solve cannot complete the case.
    /// </summary>
    private bool _applied;
    private DateTimeOffset _started;
    private string _projectName = "";
    private Guid[] _variableIds = [];
    private Guid[] _outputIds = [];
    private Guid[] _shapeIds = [];
    private Guid[] _screenshotIds = [];
    /// <summary>
    /// Schema throws this message until a Configure call succeeds. InvalidateConfiguration can set
    /// a new one.
    /// </summary>
    private string _configurationError = "Connect Variables and Outputs to Nexo Connector.";
    /// <summary>
    /// Set by OnSolutionEnd when inputs drift from _expected. Later cases are refused, and the
    /// message is added to the current case's warnings.
    /// </summary>
    private string _inputError;
    /// <summary>
    /// Values the variables should hold, keyed by variable key. They start as the values at
    /// BeginAsync and are replaced by each applied candidate.
    /// </summary>
    private Dictionary<string, decimal> _expected;

    private StudyRuntime(GH_Document doc)
    {
        _doc = doc;
        doc.SolutionEnd += OnSolutionEnd;
    }

    /// <summary>
    /// Sorting by key with ordinal comparison makes the hash independent of insertion order. Only
    /// keys and hashes are serialized, so display names never affect the fingerprint.
    /// </summary>
    private static string ModelHash(IReadOnlyList<StudyModelPart> parts) => StudyCompatibility.Hash(
        "study-model-v5\n" + JsonSerializer.Serialize(parts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new { p.Key, p.Hash })));

    private string Fingerprint() => ModelHash(ModelParts());

    /// <summary>
    /// Builds the parts in order: connections, screenshot definitions, the connector's external
    /// revision, each evaluation object, then units and referenced geometry.
    /// </summary>
    private IReadOnlyList<StudyModelPart> ModelParts()
    {
        // The ID arrays are sorted first, so reordering the same connections does not change this
        // part.
        var parts = new List<StudyModelPart> {
            new("bindings", "Variable and output connections", StudyCompatibility.Hash(JsonSerializer.Serialize(
                new {Variables=_variableIds.Order(),Outputs=_outputIds.Order(),Shapes=_shapeIds.Order()})))
        };
        foreach (var screenshot in ActiveScreenshots.OrderBy(c => c.InstanceGuid))
            parts.Add(new("screenshot:" + screenshot.InstanceGuid, screenshot.Definition.Name,
                StudyCompatibility.Hash(JsonSerializer.Serialize(screenshot.Definition))));
        // Single throws unless the document holds exactly one ConnectorComponent.
        var connector = _doc.Objects.OfType<ConnectorComponent>().Single();
        parts.Add(new("external", "External data / solver revision", StudyCompatibility.Hash(connector.ExternalRevision)));
        var objects = EvaluationObjects().OrderBy(o => o.InstanceGuid).ToArray();
        foreach (var item in objects) {
            string definition;
            // For an active slider only identity, lock state and expression are hashed, leaving
            // out its value and range. Applying case values therefore never changes the
            // fingerprint; domain changes are caught through DomainKey in EvaluateAsync instead.
            if (item is GH_NumberSlider slider && ActiveVariables.Any(v => v.Source == slider)) {
                definition = JsonSerializer.Serialize(new { slider.InstanceGuid, slider.Locked, slider.Expression });
            } else if (item is CustomVariableComponent custom) {
                definition = JsonSerializer.Serialize(new { custom.InstanceGuid, custom.Locked });
            } else {
                // Every other object is hashed from its normalized XML archive, prefixed with its
                // type name and assembly version. Updating that assembly therefore changes the
                // part.
                var archive = new GH_Archive(); archive.AppendObject(item, "Object");
                definition = SignatureSerialization.Normalize(archive.Serialize_Xml());
            }
            parts.Add(new("component:" + item.InstanceGuid, string.IsNullOrWhiteSpace(item.NickName) ? item.Name : item.NickName,
                StudyCompatibility.Hash(item.GetType().FullName + "|" + item.GetType().Assembly.GetName().Version + "|" + definition)));
        }
        // The units and geometry parts are added only when a Rhino document is active.
        var current = RhinoDoc.ActiveDoc;
        if (current is not null) {
            parts.Add(new("units", "Rhino units and tolerance", StudyCompatibility.Hash(
                current.ModelUnitSystem + "|" + current.ModelAbsoluteTolerance.ToString("R", CultureInfo.InvariantCulture))));
            // Gathers reference IDs of geometric goo in every input and output of the evaluation
            // objects, dropping empty and duplicate IDs and sorting the rest. Each ID becomes a
            // part hashed by the Rhino object's DataCRC, or "missing" when no object has that ID.
            foreach (var geometryId in objects.SelectMany(o => o is GH_Component g ? g.Params.Input.Concat<IGH_Param>(g.Params.Output) : o is IGH_Param p ? new[] { p } : [])
                .SelectMany(p => p.VolatileData.AllData(true)).OfType<IGH_GeometricGoo>().Select(g => g.ReferenceID).Distinct().Where(id => id != Guid.Empty).Order()){
                var source = current.Objects.FindId(geometryId);
                parts.Add(new("geometry:" + geometryId, "Referenced Rhino geometry " + geometryId.ToString("N")[..8],
                    source is null ? "missing" : source.Geometry.DataCRC(0).ToString(CultureInfo.InvariantCulture)));
            }
        }
        return parts;
    }

    /// <summary>
    /// Returns the fingerprint stored in the linked folder's study.json when the current model can
    /// be matched to it, otherwise null. Changed parts are excused only for ordinary components
    /// whose current hash can be rebuilt from the baseline definition.gh. Read, parse and lookup
    /// failures all yield null.
    /// </summary>
    private string VerifiedPreviousFingerprint(IReadOnlyList<StudyModelPart> current, StudyProjectLink link)
    {
        if (link is null) return null;
        try {
            var previous = JsonSerializer.Deserialize<StudySession>(File.ReadAllText(Path.Combine(link.Folder, "study.json")),
                new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });
            var parts = previous?.Schema.ModelParts;
            // Rejects when the part count differs, the stored project ID differs, or the stored
            // parts no longer reproduce the stored fingerprint.
            if (parts == null || parts.Count != current.Count ||
                previous.Schema.Project?.ProjectId != link.ProjectId ||
                ModelHash(parts) != previous.Schema.Fingerprint) return null;
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(Path.Combine(StudyPaths.Baseline(link.Folder), "definition.gh"))) return null;
            var document = System.Xml.Linq.XDocument.Parse(archive.Serialize_Xml());
            var links = document.Descendants("item").Where(i => (string)i.Attribute("name") == "NexoProjectId").Select(i => i.Value);
            // The baseline definition must carry this project ID in a NexoProjectId item, compared
            // case-insensitively.
            if (!links.Contains(link.ProjectId.ToString(), StringComparer.OrdinalIgnoreCase)) return null;
            var objects = EvaluationObjects().ToDictionary(o => "component:" + o.InstanceGuid);
            // With equal counts and every current key found in the old parts, the two key sets
            // match. A duplicated old key makes SingleOrDefault throw, which is caught as null.
            foreach (var part in current) {
                var old = parts.SingleOrDefault(p => p.Key == part.Key);
                if (old == null) return null;
                if (old.Hash != part.Hash) {
                    if (!objects.TryGetValue(part.Key, out var item)) return null;
                    // A changed hash on a custom variable or an active slider is never excused.
                    if (item is CustomVariableComponent || item is GH_NumberSlider slider && ActiveVariables.Any(v => v.Source == slider)) return null;
                    // Finds the baseline Container chunk whose InstanceGuid item matches this
                    // object. Zero matches return null, and several throw and are caught.
                    var chunk = document.Descendants("chunk").SingleOrDefault(c => (string)c.Attribute("name") == "Container" &&
                        c.Element("items")?.Elements("item").Any(i => (string)i.Attribute("name") == "InstanceGuid" &&
                        i.Value == item.InstanceGuid.ToString()) == true);
                    if (chunk == null) return null;
                    var definition = SignatureSerialization.ObjectArchive(document, chunk);
                    var componentPrefix = item.GetType().FullName + "|" + item.GetType().Assembly.GetName().Version + "|";
                    var containerGuid = chunk.Parent?.Parent?.Element("items")?.Elements("item")
                        .SingleOrDefault(i => (string)i.Attribute("name") == "GUID")?.Value;
                    // The chunk's parent must name the same component GUID. Hashing the baseline
                    // object exactly as ModelParts does, with today's type name and assembly
                    // version, must reproduce the current hash.
                    if (containerGuid != item.ComponentGuid.ToString() || StudyCompatibility.Hash(componentPrefix + SignatureSerialization.Normalize(definition)) != part.Hash) return null;
                    // For built-in Grasshopper objects, any baseline Library chunk naming
                    // Grasshopper with a different version rejects the match.
                    if (item.GetType().Assembly.GetName().Name == "Grasshopper" && document.Descendants("chunk")
                        .Where(c => (string)c.Attribute("name") == "Library").Select(c => c.Element("items")).Any(items =>
                            items?.Elements("item").Any(i => (string)i.Attribute("name") == "Name" && i.Value == "Grasshopper") == true &&
                            items.Elements("item").Any(i => (string)i.Attribute("name") == "Version" && i.Value != item.GetType().Assembly.GetName().Version?.ToString()))) return null;
                    // If the baseline references the component's assembly by simple name but never
                    // by its exact full name, the assembly differs and the match is rejected.
                    var references = document.Descendants("item").Where(i => (string)i.Attribute("name") == "AssemblyFullName").Select(i => i.Value).ToArray();
                    if (references.Any(name => name.StartsWith(item.GetType().Assembly.GetName().Name + ",", StringComparison.Ordinal)) &&
                        !references.Contains(item.GetType().Assembly.FullName)) return null;
                }
            }
            return previous.Schema.Fingerprint;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Xml.XmlException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Removes NexoProjectId and NexoProjectFolder elements for LegacyFingerprint. When the text
    /// lacks "NexoProjectFolder", the input string is returned unchanged, including any
    /// NexoProjectId item.
    /// </summary>
    private static string RemoveLinkMetadata(string xml)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        foreach (var element in document.Descendants().Where(e => (string)e.Attribute("name") is "NexoProjectId" or "NexoProjectFolder").ToArray()) element.Remove();
        return xml.Contains("NexoProjectFolder", StringComparison.Ordinal) ? document.ToString() : xml;
    }

    /// <summary>
    /// Refuses while a study runs or when the caller's fingerprint is stale, then stores the
    /// project on the single connector. Schema can also throw its configuration errors here.
    /// </summary>
    public Task<bool> BindProjectAsync(StudyProjectBinding binding) => OnUi(() => {
        if (_fingerprint is not null || Schema().Fingerprint != binding.Fingerprint)
            throw new InvalidOperationException("Stop the study and refresh the model before linking a project.");
        _doc.Objects.OfType<ConnectorComponent>().Single().SetProject(binding.Project);
        return true;
    });

    public static StudyRuntime For(GH_Document doc) => doc is not null
        ? Instances.GetOrAdd(doc.DocumentID, _ => new StudyRuntime(doc))
        : throw new InvalidOperationException("No Grasshopper document.");

    /// <summary>
    /// Fails any in-flight case with an IOException, so an awaiting EvaluateAsync ends instead of
    /// waiting for its time limit.
    /// </summary>
    public static void Release(GH_Document doc)
    {
        if (Instances.TryRemove(doc.DocumentID, out var runtime)) {
            doc.SolutionEnd -= runtime.OnSolutionEnd;
            runtime._completion?.TrySetException(new IOException("Grasshopper document closed."));
        }
    }

    public string State => _fingerprint is null ? "Ready" : "Running";
    /// <summary>
    /// The study's support log; it writes into the linked study folder once the connector sets it.
    /// </summary>
    public SupportLog Log { get; } = new();
    /// <summary>
    /// If the removed ID is still configured, Schema fails until the component registers again.
    /// </summary>
    public void Remove(Guid id) { _variables.Remove(id); _outputs.Remove(id); _shapes.Remove(id); }

    /// <summary>
    /// Setting a slider also expires it, so the next solution recomputes from the new value.
    /// </summary>
    public void Register(GH_Component c, GH_NumberSlider s, StudyVariable v) => _variables[c.InstanceGuid] =
        new Binding(c, s, v, () => s.CurrentValue, n => { s.SetSliderValue(n); s.ExpireSolution(false); });
    /// <summary>
    /// A custom variable component serves as both the binding's component and its source.
    /// </summary>
    public void RegisterCustom(CustomVariableComponent c, StudyVariable v) => _variables[c.InstanceGuid] =
        new Binding(c, c, v, () => c.CurrentValue, c.SetCandidate);
    /// <summary>
    /// Throws KeyNotFoundException for an unregistered ID.
    /// </summary>
    public StudyVariable VariableDefinition(Guid id) => _variables[id].Variable;
    public void RegisterOutput(GH_Component c, string n, double v) => _outputs[c.InstanceGuid] = (c, n, v);
    public void RegisterShape(GH_Component c, string n, MeshData[] m) => _shapes[c.InstanceGuid] = (c, n, m);

    /// <summary>
    /// Single throws when a configured screenshot ID no longer matches exactly one component.
    /// </summary>
    private IEnumerable<ScreenshotComponent> ActiveScreenshots => _screenshotIds
        .Select(id => _doc.Objects.OfType<ScreenshotComponent>().Single(c => c.InstanceGuid == id));
    /// <summary>
    /// Keeps the configured order and skips IDs whose component has not registered.
    /// </summary>
    private IEnumerable<Binding> ActiveVariables => _variableIds.Where(_variables.ContainsKey).Select(id => _variables[id]);
    private IEnumerable<(GH_Component Component, string Name, double Value)> ActiveOutputs =>
        _outputIds.Where(_outputs.ContainsKey).Select(id => _outputs[id]);
    private IEnumerable<(GH_Component Component, string Name, MeshData[] Meshes)> ActiveShapes =>
        _shapeIds.Where(_shapes.ContainsKey).Select(id => _shapes[id]);

    public void InvalidateConfiguration(string error) => _configurationError = error;

    /// <summary>
    /// Runs every check before assigning, so a rejected call leaves the previous configuration
    /// intact. While running, the arrays must match element for element, order included; repeating
    /// the same connections is accepted.
    /// </summary>
    public void Configure(Guid[] variables, Guid[] outputs, Guid[] shapes, bool enabled, string projectName, Guid[] screenshots)
    {
        if (!enabled) throw new InvalidOperationException("Connector is disabled.");
        if (variables.Length == 0 || outputs.Length == 0) throw new InvalidOperationException("Connect at least one Variable descriptor and one Output descriptor.");
        if (variables.Distinct().Count() != variables.Length || outputs.Distinct().Count() != outputs.Length || shapes.Distinct().Count() != shapes.Length)
            throw new InvalidOperationException("Each descriptor can be connected only once.");
        if (_fingerprint is not null && (!_variableIds.SequenceEqual(variables) || !_outputIds.SequenceEqual(outputs) || !_shapeIds.SequenceEqual(shapes)))
            throw new InvalidOperationException("Stop the study before changing its connections.");
        // Five screenshots, or the same one twice, are rejected.
        if (screenshots.Length > 4 || screenshots.Distinct().Count() != screenshots.Length)
            throw new InvalidOperationException("Use up to four distinct screenshot components per study.");
        if (_fingerprint is not null && !_screenshotIds.SequenceEqual(screenshots)) throw new InvalidOperationException("Stop before changing screenshot connections.");
        _screenshotIds = screenshots; _variableIds = variables; _outputIds = outputs; _shapeIds = shapes; _projectName = projectName; _configurationError = null;
    }

    /// <summary>
    /// Validates the active configuration, then builds the schema. As a side effect it refreshes
    /// each stored variable definition from the slider's live domain or the custom component's
    /// definition.
    /// </summary>
    public StudySchema Schema()
    {
        if (_configurationError is not null) throw new InvalidOperationException(_configurationError);
        if (_variableIds.Any(id => !_variables.ContainsKey(id)) || _outputIds.Any(id => !_outputs.ContainsKey(id)) || _shapeIds.Any(id => !_shapes.ContainsKey(id)))
            throw new InvalidOperationException("Solve the document and fix connected study components first.");
        if (ActiveVariables.Select(v => v.Component).Concat(ActiveOutputs.Select(v => v.Component)).Concat(ActiveShapes.Select(v => v.Component))
            .Any(c => c.Locked)) throw new InvalidOperationException("Enable connected study components.");
        // Catches two variable components bound to the same slider.
        if (ActiveVariables.Select(v => v.Source.InstanceGuid).Distinct().Count() != _variableIds.Length)
            throw new InvalidOperationException("Each slider can be registered only once.");
        // The loop rewrites dictionary entries, so it iterates over a snapshot.
        foreach (var item in ActiveVariables.ToArray()) {
            var current = item.Source is GH_NumberSlider slider ? SliderVariableComponent.ReadLiveDomain(slider, item.Variable)
                : item.Source is CustomVariableComponent custom ? custom.Definition : item.Variable;
            _variables[item.Component.InstanceGuid] = item with { Variable = current };
        }
        var variableList = ActiveVariables.Select(v => v.Variable).OrderBy(v => v.Key).ToArray();
        // Names are compared case-insensitively, so "Width" and "width" collide.
        if (variableList.Select(v => v.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != variableList.Length)
            throw new InvalidOperationException("Slider names must be unique.");
        var outputNames = ActiveOutputs.Select(v => v.Name).OrderBy(v => v).ToArray();
        var shapeNames = ActiveShapes.Select(v => v.Name).OrderBy(v => v).ToArray();
        if (outputNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != outputNames.Length ||
            shapeNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != shapeNames.Length)
            throw new InvalidOperationException("Output and shape names must be unique.");
        foreach(var screenshot in ActiveScreenshots) screenshot.ValidateSaved();
        // Compares with the configured count, so two screenshots named alike in any letter case
        // fail.
        if (ActiveScreenshots.Select(c => c.Definition.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != _screenshotIds.Length)
            throw new InvalidOperationException("Screenshot names must be unique.");
        var parts = ModelParts();
        var connector = _doc.Objects.OfType<ConnectorComponent>().Single();
        // Carries three fingerprints: the current parts hash, the legacy hash, and the verified
        // previous fingerprint or null.
        return new StudySchema(_doc.DisplayName, ModelHash(parts), variableList, outputNames,
            shapeNames, _projectName, true, connector.Project, parts, LegacyFingerprint(), VerifiedPreviousFingerprint(parts, connector.Project),
            ActiveScreenshots.Select(c => c.Definition).ToArray());
    }

    /// <summary>
    /// Builds a SHA-256 over a prefix, the ID arrays in configured order, every object in the
    /// document and every Rhino object. Active sliders contribute 0 as their value, so case values
    /// do not change it; other sliders contribute their current value.
    /// </summary>
    private string LegacyFingerprint()
    {
        var builder = new StringBuilder("study-model-v3");
        builder.Append(JsonSerializer.Serialize(new { _variableIds, _outputIds, _shapeIds }));
        foreach (var item in _doc.Objects.OrderBy(o => o.InstanceGuid))
            if (item is GH_NumberSlider slider) builder.Append(JsonSerializer.Serialize(new {
                slider.InstanceGuid, slider.NickName, slider.Slider.Minimum, slider.Slider.Maximum,
                slider.Slider.DecimalPlaces, slider.Slider.Type, slider.Locked, slider.Expression,
                Value = ActiveVariables.Any(v => v.Source == slider) ? 0m : slider.CurrentValue }));
            else if (item is CustomVariableComponent custom) builder.Append(
                JsonSerializer.Serialize(new { custom.InstanceGuid, custom.Locked, custom.Definition }));
            else {
                var archive = new GH_Archive();
                archive.AppendObject(item, "Object");
                builder.Append(RemoveLinkMetadata(archive.Serialize_Xml()));
            }
        if (RhinoDoc.ActiveDoc is { } rhino) { builder.Append(rhino.ModelUnitSystem).Append(rhino.ModelAbsoluteTolerance);
            foreach (var o in rhino.Objects.OrderBy(o => o.Id)) builder.Append(o.Id).Append(':').Append(o.Geometry.DataCRC(0)); }
        // Produces uppercase hexadecimal.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }
    private void RefreshConnectorState() { foreach (var connector in _doc.Objects.OfType<ConnectorComponent>()) connector.RefreshStudyState(); }

    /// <summary>
    /// A repeated begin with the same fingerprint, with no case in flight, succeeds if the current
    /// schema still matches, and records nothing new. Otherwise it captures originals, freezes the
    /// schema and sets _expected from the current values.
    /// </summary>
    public Task BeginAsync(string fingerprint) => OnUi(() => {
        if (_fingerprint is not null) {
            if (_completion is not null || _fingerprint != fingerprint) throw new InvalidOperationException("Another study is active. Stop it before starting.");
            if (Schema().Fingerprint != fingerprint) throw new InvalidOperationException("The definition changed. Start a new study.");
            return true;
        }
        var schema = Schema();
        if (schema.Fingerprint != fingerprint) throw new InvalidOperationException("The definition changed. Refresh the study.");
        // Originals are captured only when a study starts, so EndAsync restores the values from
        // before any case.
        _originals.Clear();
        foreach (var v in ActiveVariables) _originals[v.Component.InstanceGuid] = (v.Set, v.Get());
        _frozen = schema; _fingerprint = fingerprint;
        _expected = ActiveVariables.ToDictionary(v => v.Variable.Key, v => v.Get()); _inputError = null;
        RefreshConnectorState();
        return true;
    });

    /// <summary>
    /// Validates the candidate on the UI thread and schedules a solution that applies it. It then
    /// waits for OnSolutionEnd to complete the result, bounded by the candidate's timeout.
    /// </summary>
    public async Task<StudyResult> EvaluateAsync(StudyCandidate candidate, CancellationToken token)
    {
        var started = await OnUi(() => {
            if (_fingerprint is null || _completion is not null) throw new InvalidOperationException("The study is not ready for a case.");
            if (_inputError is not null) throw new InvalidOperationException(_inputError);
            // For example, a connected slider dragged by hand after the last case fails here.
            if (_expected is not null && ActiveVariables.Any(v => v.Get() != _expected[v.Variable.Key])) throw new InvalidOperationException("Study inputs changed outside AltaVex. Stop and start a new study.");
            if (Fingerprint() != _fingerprint || _frozen is not null && StudyCompatibility.DomainKey(Schema()) != StudyCompatibility.DomainKey(_frozen))
                throw new InvalidOperationException("The calculation or domain changed during the study. Stop before editing.");
            // Needs exactly one value per configured variable, each within its inclusive domain.
            // For a domain of 0 to 10, a value of 10 passes and 10.5 is rejected.
            if (candidate.Values.Count != _variableIds.Length || ActiveVariables.Any(v => !candidate.Values.TryGetValue(v.Variable.Key, out var n)
                || n < v.Variable.Minimum || n > v.Variable.Maximum)) throw new InvalidDataException("Candidate does not match the slider domains.");
            _candidate = candidate; _applied = false; _started = DateTimeOffset.UtcNow;
            // Continuations run asynchronously, so awaiting code is not run inline inside
            // OnSolutionEnd on the UI thread.
            _completion = new TaskCompletionSource<StudyResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Scheduled 10 ms out. The callback does nothing if the case has since been replaced
            // or cleared, for example after a timeout.
            _doc.ScheduleSolution(10, document => {
                if (_candidate?.CaseId != candidate.CaseId || _completion is null) return;
                try {
                    foreach (var v in ActiveVariables.ToArray()) {
                        var n = candidate.Values[v.Variable.Key]; v.Set(n);
                        // Reading back catches a slider that stores something other than the
                        // requested value, for instance after rounding to its decimal places. The
                        // case then fails.
                        if (v.Get() != n) throw new InvalidDataException($"Slider {v.Variable.Name} cannot represent {n}.");
                        v.Component.ExpireSolution(false);
                    }
                    foreach (var c in ActiveOutputs.Select(v => v.Component).Concat(ActiveShapes.Select(v => v.Component)).ToArray())
                        c.ExpireSolution(false);
                    // Clearing reports makes outputs that do not recompute count as missing rather
                    // than keep old values. _expected is updated before the drift check in
                    // OnSolutionEnd runs.
                    _outputs.Clear(); _shapes.Clear(); _expected = candidate.Values.ToDictionary(x => x.Key, x => x.Value); _applied = true;
                } catch (Exception ex) { _completion?.TrySetException(ex); }
            });
            // OnUi wraps this task, so awaiting the outer call yields the pending result task.
            return _completion.Task;
        });
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        // For example, TimeoutSeconds of 30 gives up after 30 seconds.
        linked.CancelAfter(TimeSpan.FromSeconds(candidate.TimeoutSeconds));
        StudyResult result;
        // Only the timeout becomes a TimedOut result with every output null; caller cancellation
        // propagates. The finally step clears the case on the UI thread, so a late SolutionEnd is
        // ignored and the next case may start.
        try { result = await started.WaitAsync(linked.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            result = new StudyResult(candidate.StudyId, candidate.Index, candidate.CaseId,
                _frozen.Outputs.ToDictionary(n => n, _ => (double?)null), [], "None", (DateTimeOffset.UtcNow - _started).TotalMilliseconds,
                "Evaluation exceeded its time limit.", CaseStatus.TimedOut);
        }
        finally { await OnUi(() => { _completion = null; _candidate = null; _applied = false; return true; }); }
        return result;
    }

    /// <summary>
    /// Walks upstream depth-first from the active components through parameter sources. Each object
    /// is yielded once, so shared or cyclic wiring ends, and objects only downstream are never
    /// included.
    /// </summary>
    private IEnumerable<IGH_ActiveObject> EvaluationObjects()
    {
        var pending = new Stack<IGH_ActiveObject>(ActiveVariables.Select(v => v.Component)
            .Concat(ActiveOutputs.Select(v => v.Component))
            .Concat(ActiveShapes.Select(v => v.Component)));
        var seen = new HashSet<Guid>();
        while (pending.TryPop(out var current)) if (seen.Add(current.InstanceGuid)) {
            yield return current;
            // A component follows its input parameters, and a standalone parameter follows its own
            // sources. Each source resolves to its top-level document object.
            foreach (var parameter in current is GH_Component c ? c.Params.Input.Cast<IGH_Param>() : current is IGH_Param p ? new[]{p} : Array.Empty<IGH_Param>())
            foreach (var source in parameter.Sources) if (source.Attributes.GetTopLevel.DocObject is IGH_ActiveObject next) pending.Push(next);
        }
    }

    /// <summary>
    /// Runs after every solution of the document, not only those the study scheduled.
    /// </summary>
    private void OnSolutionEnd(object sender, GH_SolutionEventArgs args)
    {
        if (_fingerprint is not null && _expected is not null && ActiveVariables.Any(v => !_expected.TryGetValue(v.Variable.Key, out var expected) || v.Get() != expected))
            _inputError = "Study inputs changed outside AltaVex. Stop and start a new study.";
        // Completes a case only once its values were applied and the study is still frozen.
        if (!_applied || _completion is null || _candidate is null || _frozen is null) return;
        try {
            // Takes the first active output with each frozen name, or null when none reported.
            var values = _frozen.Outputs.ToDictionary(n => n, n =>
                ActiveOutputs.Where(v => v.Name == n).Select(v => (double?)v.Value).FirstOrDefault());
            var missing = _frozen.Outputs.Where(n => !values[n].HasValue).Concat(_frozen.Shapes.Where(n => !ActiveShapes.Any(v => v.Name == n))).ToArray();
            // Compares elapsed seconds with the candidate's limit, so a slow solve can also be
            // marked TimedOut here.
            var timedOut = (DateTimeOffset.UtcNow - _started).TotalSeconds > _candidate.TimeoutSeconds;
            // Collects error-level runtime messages from every upstream object as warnings.
            var warnings = EvaluationObjects().SelectMany(o => o.RuntimeMessages(GH_RuntimeMessageLevel.Error)).ToList();
            if (_inputError is not null) warnings.Add(_inputError);
            if (timedOut) warnings.Add("Evaluation exceeded its time limit.");
            if (missing.Length > 0) warnings.Add("Missing outputs: " + string.Join(", ", missing));
            if (Fingerprint() != _fingerprint) warnings.Add("The definition changed during evaluation.");
            var images = new List<StudyImage>(); var totalBytes = 0;
            foreach (var component in ActiveScreenshots)
                try { var image = component.Capture();
                    // 8,388,608 bytes is 8 × 1024 × 1024. The total is cumulative: with 5 MB then
                    // 4 MB, the second image fails, and because the count already grew, every
                    // later image fails too.
                    totalBytes += image.Png.Length; if (totalBytes > 8_388_608) throw new InvalidOperationException("Combined screenshots exceed 8 MB. Lower image dimensions.");
                    images.Add(image);
                } catch (Exception ex) {
                    warnings.Add("Screenshot " + component.Definition.Name + ": " + ex.Message);
                    // A failed capture still yields an image entry with no bytes and the error
                    // text.
                    images.Add(new StudyImage(component.Definition.Key, component.Definition.Name, [], ex.Message));
                }
            // TimedOut takes precedence. Otherwise any warning, including missing outputs or a
            // changed definition, makes the case Failed.
            _completion.TrySetResult(new StudyResult(
                _candidate.StudyId, _candidate.Index, _candidate.CaseId, values,
                ActiveShapes.SelectMany(v => v.Meshes).ToArray(),
                RhinoDoc.ActiveDoc?.ModelUnitSystem.ToString() ?? "None",
                (DateTimeOffset.UtcNow - _started).TotalMilliseconds,
                warnings.Count == 0 ? null : string.Join("; ", warnings),
                timedOut ? CaseStatus.TimedOut : warnings.Count == 0 ? CaseStatus.Completed : CaseStatus.Failed,
                Images: images));
        } catch (Exception ex) { _completion.TrySetException(ex); }
    }

    /// <summary>
    /// Refuses while a case is in flight. It restores original inputs, clears running state and
    /// schedules a solution so the model recomputes.
    /// </summary>
    public Task EndAsync() => OnUi(() => {
        if (_completion is not null) throw new InvalidOperationException("Wait for the current case before stopping.");
        foreach (var original in _originals.Values) original.Set(original.Value);
        _originals.Clear(); _fingerprint = null; _frozen = null; _expected = null; _inputError = null;
        _doc.ScheduleSolution(10);
        RefreshConnectorState(); return true;
    });

    /// <summary>
    /// Requires a stopped study with an unchanged model. Both copies are written under temporary
    /// names, read back to verify, then moved over the final names, so a failed save leaves earlier
    /// backups in place.
    /// </summary>
    public Task<StudyCompletionReady> PrepareCompletionAsync(StudyCompletionRequest request) => OnUi(() => {
        if (_fingerprint is not null || _completion is not null) throw new InvalidOperationException("Wait for the study and input restoration to finish.");
        if (Schema().Fingerprint != request.Fingerprint) throw new InvalidOperationException("The model changed after the study; automatic completion was canceled.");
        var rhino = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document.");
        // Closing the host is allowed only when exactly one Rhino and one Grasshopper document are
        // open.
        if (request.ClosingHost && (RhinoDoc.OpenDocuments().Count() != 1 || global::Grasshopper.Instances.DocumentServer.DocumentCount != 1))
            throw new InvalidOperationException("Close other Rhino and Grasshopper documents before using automatic Rhino closure.");
        if (!Path.IsPathFullyQualified(request.ResultsFolder) || !File.Exists(Path.Combine(request.ResultsFolder, "study.json")))
            throw new ArgumentException("A saved local study folder is required.");
        var folder = Path.Combine(request.ResultsFolder, StudyPaths.BackupDirectory, request.Baseline ? "baseline" : "completion");
        Directory.CreateDirectory(folder);
        var modelPath = Path.Combine(folder, "model.3dm");
        var definitionPath = Path.Combine(folder, "definition.gh");
        var temporaryModel = Path.Combine(folder, "temporary-model.3dm");
        var temporaryDefinition = Path.Combine(folder, "temporary-definition.gh");
        // UpdateDocumentPath is false, so the open Rhino document keeps its own path.
        using var write = new FileWriteOptions { UpdateDocumentPath = false, SuppressDialogBoxes = true, SuppressAllInput = true, WriteSelectedObjectsOnly = false, WriteUserData = true };
        if (!rhino.Write3dmFile(temporaryModel, write)) throw new IOException("Rhino model copy could not be saved. Closure canceled.");
        var archive = new GH_Archive();
        if (!archive.AppendObject(_doc, "Definition") || !archive.WriteToFile(temporaryDefinition, true, false))
            throw new IOException("Grasshopper copy could not be saved. Closure canceled.");
        using var verified = File3dm.Read(temporaryModel);
        var saved = new GH_Archive();
        if (verified is null || !saved.ReadFromFile(temporaryDefinition))
            throw new IOException("Saved model copies failed verification. Closure canceled.");
        File.Move(temporaryModel, modelPath, true); File.Move(temporaryDefinition, definitionPath, true);
        // Returns the process ID with both saved paths.
        return new StudyCompletionReady(Environment.ProcessId, modelPath, definitionPath);
    });

    /// <summary>
    /// Runs the action on the Rhino UI thread and reports its result or exception through the
    /// returned task, never by throwing on the UI thread.
    /// </summary>
    public static Task<T> OnUi<T>(Func<T> action)
    {
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread(new Action(() => { try { completion.SetResult(action()); } catch (Exception ex) { completion.SetException(ex); } }));
        return completion.Task;
    }

    /// <summary>
    /// Component is the object the binding is registered under; Source is the slider or custom
    /// component holding the value. Get and Set read and write that value.
    /// </summary>
    private sealed record Binding(GH_Component Component, IGH_DocumentObject Source, StudyVariable Variable,
        Func<decimal> Get, Action<decimal> Set);
}
