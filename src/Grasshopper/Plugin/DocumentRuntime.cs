/*
 * Keeps a registry of decision-variable and response schemas for each Grasshopper document, and
 * evaluates a candidate by scheduling a document solution and collecting the responses reported
 * while it runs. EvaluateAsync takes a one-slot gate and stores the candidate values and a
 * completion source in shared fields. It then schedules a solution that expires every
 * VariableDefinitionComponent. During that solution, callers read values through
 * TryGetCandidateValue and report outputs through CaptureResponse, and OnSolutionEnd turns the
 * captured values into the result that the waiting call returns. Schema describes the registered
 * set with a SHA-256 fingerprint, and DocumentRuntimeRegistry hands out one runtime per document
 * ID.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using global::Grasshopper.Kernel;
using Telretec.AltaVex.Domain;
using Telretec.AltaVex.Protocol;

// One document can contain several parameters and geometric responses. This
// single runtime serializes canonical requests into Grasshopper's sticky
// UI-thread evaluation context.
internal sealed class DocumentRuntime : IDisposable
{
    private readonly GH_Document _document;
    /// <summary>
    /// Keyed by schema key with ordinal comparison, so a later registration with the same key
    /// replaces the earlier schema.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectorVariableSchema> _variables = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ConnectorResponseSchema> _responses = new(StringComparer.Ordinal);
    /// <summary>
    /// Response values reported during the current evaluation, keyed by response key. EvaluateAsync
    /// clears them at the start of each evaluation, and CaptureResponse writes them only while a
    /// request is active.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _capturedResponses = new(StringComparer.Ordinal);
    /// <summary>
    /// Admits one evaluation at a time, because the active-request fields below describe a single
    /// in-flight candidate.
    /// </summary>
    private readonly SemaphoreSlim _evaluationGate = new(1, 1);
    private IReadOnlyDictionary<string, object>? _activeValues;
    private TaskCompletionSource<EvaluationResultMessage>? _completion;
    private EvaluateCandidateMessage? _activeRequest;
    private DateTimeOffset _startedAt;
    private GrasshopperPipeServer? _server;

    public DocumentRuntime(GH_Document document)
    {
        _document = document;
        _document.SolutionEnd += OnSolutionEnd;
    }

    internal GH_Document Document => _document;
    /// <summary>
    /// The document GUID in "N" format, which is 32 hex digits without hyphens, prefixed with
    /// "gh-".
    /// </summary>
    public string WorkerId => "gh-" + _document.DocumentID.ToString("N");
    public bool IsServerRunning => _server is { IsRunning: true };

    public void StartServer()
    {
        _server ??= new GrasshopperPipeServer(this);
        _server.Start();
    }

    public void RegisterVariable(ConnectorVariableSchema schema) => _variables[schema.Key] = schema;
    public void RegisterResponse(ConnectorResponseSchema schema) => _responses[schema.Key] = schema;

    /// <summary>
    /// Removes every variable registered by the given component instance, iterating over a snapshot
    /// of the matching pairs.
    /// </summary>
    public void UnregisterVariable(Guid componentId)
    {
        foreach (var pair in _variables.Where(x => x.Value.ComponentInstanceId == componentId).ToArray())
        {
            _variables.TryRemove(pair.Key, out _);
        }
    }

    public void UnregisterResponse(Guid componentId)
    {
        foreach (var pair in _responses.Where(x => x.Value.ComponentInstanceId == componentId).ToArray())
        {
            _responses.TryRemove(pair.Key, out _);
        }
    }

    public bool TryGetCandidateValue(string key, out object? value)
    {
        value = null;
        // Returns false, with value left null, outside an evaluation or for a key the candidate
        // does not carry.
        return _activeValues is not null && _activeValues.TryGetValue(key, out value);
    }

    public void CaptureResponse(string key, double value)
    {
        // Values reported while no request is active are dropped, so a solution run outside an
        // evaluation does not leak into the next result.
        if (_activeRequest is not null)
        {
            _capturedResponses[key] = value;
        }
    }

    public ConnectorSchemaMessage Schema()
    {
        // Sorting by key makes the lists, and therefore the fingerprint, independent of
        // registration order.
        var variables = _variables.Values.OrderBy(x => x.Key).ToArray();
        var responses = _responses.Values.OrderBy(x => x.Key).ToArray();
        return new ConnectorSchemaMessage(
            ConnectorProtocol.Version,
            "0.1.0",
            WorkerId,
            _document.DisplayName,
            Fingerprint(variables, responses),
            variables,
            responses,
            new ConnectorCapabilities(
                SupportsCancellation: false,
                SupportsProgress: false,
                SupportsParallelEvaluation: false,
                SupportsLivePreview: true,
                SupportsBatchEvaluation: false));
    }

    /// <summary>
    /// Ready is false while an evaluation is in flight.
    /// </summary>
    public ConnectorHeartbeatMessage Heartbeat() => new(
        WorkerId,
        Environment.OSVersion.Platform.ToString(),
        DateTimeOffset.UtcNow,
        Ready: _activeRequest is null);

    public async Task<EvaluationResultMessage> EvaluateAsync(EvaluateCandidateMessage request, CancellationToken cancellationToken)
    {
        // Waiting honours the token, so a request cancelled while queued throws here without
        // touching the shared fields.
        await _evaluationGate.WaitAsync(cancellationToken);
        try
        {
            _activeRequest = request;
            // Values are converted by Normalize, so JSON numbers, booleans and strings reach
            // callers of TryGetCandidateValue as int, double, bool or string.
            _activeValues = request.Values.ToDictionary(
                x => x.Key,
                x => Normalize(x.Value),
                StringComparer.Ordinal);
            _capturedResponses.Clear();
            _startedAt = DateTimeOffset.UtcNow;
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline on the thread that calls TrySetResult in OnSolutionEnd.
            _completion = new TaskCompletionSource<EvaluationResultMessage>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation faults the await below as cancelled, so the finally block still frees
            // the gate. The solution scheduled next is not withdrawn.
            using var registration = cancellationToken.Register(() => _completion.TrySetCanceled(cancellationToken));
            // The callback expires the decision variables, so the new solution reads the candidate
            // through them; the result arrives later through OnSolutionEnd.
            _document.ScheduleSolution(1, document =>
            {
                foreach (var variable in document.Objects.OfType<VariableDefinitionComponent>()) variable.ExpireSolution(false);
            });
            return await _completion.Task;
        }
        finally
        {
            // Runs on every exit path, whether result, cancellation or exception, which leaves the
            // runtime idle and lets the next queued request start.
            _activeRequest = null;
            _activeValues = null;
            _completion = null;
            _evaluationGate.Release();
        }
    }

    private void OnSolutionEnd(object? sender, GH_SolutionEventArgs args)
    {
        // The pipe thread clears these fields when the request ends, so each is read once.
        var request = _activeRequest;
        var completion = _completion;
        if (request is null || completion is null)
        {
            return;
        }

        // Each captured response is routed by role, compared without regard to case. Constraints
        // store their violation amount, objectives store the raw value, and any other role is
        // reported as a variable. All three dictionaries are keyed by Name, not Key.
        var objectives = new Dictionary<string, double>(StringComparer.Ordinal);
        var constraints = new Dictionary<string, double>(StringComparer.Ordinal);
        var variables = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var response in _responses.Values)
        {
            if (!_capturedResponses.TryGetValue(response.Key, out var value))
            {
                continue;
            }

            if (response.Role.Equals("constraint", StringComparison.OrdinalIgnoreCase))
            {
                constraints[response.Name] = ConstraintViolation(value, response);
            }
            else if (response.Role.Equals("objective", StringComparison.OrdinalIgnoreCase))
            {
                objectives[response.Name] = value;
            }
            else
            {
                variables[response.Name] = value;
            }
        }

        // A registered response with no captured value marks the whole result Failed, and the
        // message lists those keys. For example, if "area" was never captured, the message reads
        // "No value was captured for: area.".
        var uncaptured = _responses.Values
            .Where(x => !_capturedResponses.ContainsKey(x.Key))
            .Select(x => x.Key)
            .ToArray();
        var status = uncaptured.Length == 0 ? EvaluationStatus.Completed : EvaluationStatus.Failed;
        var message = uncaptured.Length == 0 ? null : "No value was captured for: " + string.Join(", ", uncaptured) + ".";

        // Elapsed time runs from the scheduling in EvaluateAsync to this event. If the completion
        // was already cancelled, TrySetResult has no effect.
        completion.TrySetResult(new EvaluationResultMessage(
            request.ExperimentId,
            request.CandidateId,
            objectives,
            constraints,
            status,
            (DateTimeOffset.UtcNow - _startedAt).TotalMilliseconds,
            message,
            variables));
    }

    /// <summary>
    /// Joins the display name, file path and each schema's defining fields with '|' and ';', then
    /// hashes the UTF-8 text into a 64-character uppercase hex SHA-256 string. Changing a bound,
    /// choice, role, threshold or the file path changes the fingerprint.
    /// </summary>
    private string Fingerprint(IReadOnlyList<ConnectorVariableSchema> variables, IReadOnlyList<ConnectorResponseSchema> responses)
    {
        var text = new StringBuilder(_document.DisplayName)
            .Append('|').Append(_document.FilePath)
            .Append('|').Append(string.Join(';', variables.Select(x => $"{x.Key}:{x.Type}:{x.Minimum}:{x.Maximum}:{string.Join(',', x.Choices)}")))
            .Append('|').Append(string.Join(';', responses.Select(x => $"{x.Key}:{x.Role}:{x.Direction}:{x.Target}:{x.Relation}:{x.Threshold}:{x.Tolerance}")))
            .ToString();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// A JSON number that fits in Int32 becomes an int and any other number becomes a double: 3
    /// gives 3 as an int, and 3.5 gives a double. Booleans and strings map to their CLR values,
    /// other JSON kinds become their text, and values that are not JsonElement pass through
    /// unchanged.
    /// </summary>
    private static object Normalize(object value) => value switch
    {
        JsonElement element when element.ValueKind == JsonValueKind.Number => element.TryGetInt32(out var integer)
            ? (object)integer
            : element.GetDouble(),
        JsonElement { ValueKind: JsonValueKind.True } => true,
        JsonElement { ValueKind: JsonValueKind.False } => false,
        JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonElement element => element.ToString(),
        _ => value
    };

    /// <summary>
    /// Returns how far the value lies outside the relation beyond the tolerance, and zero when the
    /// relation holds. For example, "&lt;=" with threshold 10, tolerance 0.5 and value 12 gives
    /// max(0, 12 - 10 - 0.5) = 1.5. A missing threshold counts as 0, and any other relation throws.
    /// </summary>
    private static double ConstraintViolation(double value, ConnectorResponseSchema schema) => schema.Relation switch
    {
        "<=" => Math.Max(0, value - schema.Threshold.GetValueOrDefault() - schema.Tolerance),
        ">=" => Math.Max(0, schema.Threshold.GetValueOrDefault() - value - schema.Tolerance),
        "==" => Math.Max(0, Math.Abs(value - schema.Threshold.GetValueOrDefault()) - schema.Tolerance),
        _ => throw new InvalidDataException($"Unsupported constraint relation '{schema.Relation}'.")
    };

    public void Dispose()
    {
        // Detaches from SolutionEnd first, so later solutions no longer reach this runtime, and
        // then stops the pipe server.
        _document.SolutionEnd -= OnSolutionEnd;
        _server?.Dispose();
        _evaluationGate.Dispose();
    }
}

internal static class DocumentRuntimeRegistry
{
    /// <summary>
    /// Maps each document ID to its runtime.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DocumentRuntime> Runtimes = new();

    /// <summary>
    /// Creates a runtime the first time a document ID is requested and returns the stored instance
    /// afterwards.
    /// </summary>
    public static DocumentRuntime For(GH_Document document)
        => Runtimes.GetOrAdd(document.DocumentID, _ => new DocumentRuntime(document));

    public static void Remove(GH_Document document)
    {
        // Removes and disposes the runtime, so a later For call for the same document builds a
        // fresh one.
        if (Runtimes.TryRemove(document.DocumentID, out var runtime)) runtime.Dispose();
    }
}
