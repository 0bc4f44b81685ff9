/*
 * Serves connector requests over a local named pipe until disposed, with one request-response
 * exchange per connection. Start launches ListenAsync once on the thread pool. The loop reuses a
 * single server instance to read a ConnectorPipeRequest, pass it to HandleAsync, write the
 * ConnectorPipeResponse and disconnect. HandleAsync sends the "study-" operations to the
 * document's StudyRuntime and heartbeat, schema and evaluate to the DocumentRuntime. It turns any
 * exception into an unsuccessful response carrying the exception's message.
 */
namespace Telretec.AltaVex.Grasshopper.Plugin;

using System.IO.Pipes;
using System.Text.Json;
using global::Grasshopper.Kernel;
using Telretec.AltaVex.Protocol;

// Persistent local worker.
internal sealed class GrasshopperPipeServer : IDisposable
{
    private readonly DocumentRuntime _runtime;
    /// <summary>
    /// Cancelled by Dispose. This token ends the listen loop and is passed to every read, write and
    /// evaluation the loop starts, so shutdown also abandons an evaluation in progress.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private Task? _listener;

    public GrasshopperPipeServer(DocumentRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// True from Start until the listen loop exits, which the loop condition allows only after
    /// shutdown is requested.
    /// </summary>
    public bool IsRunning => _listener is { IsCompleted: false };

    public void Start()
    {
        // The null check keeps repeated Start calls from launching a second listener.
        _listener ??= Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        NamedPipeServerStream? server = null;
        // Shutdown also closes the instance, which ends a wait that ignores its cancellation, as
        // under Mono.
        using var closing = _shutdown.Token.Register(() => server?.Dispose());
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                // Created lazily and kept across connections. It is rebuilt only after an
                // IOException discards it.
                server ??= new NamedPipeServerStream(
                    ConnectorProtocol.DefaultPipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                // Each connection carries exactly one request and one response. The instance then
                // disconnects and waits again, so a client connecting meanwhile is queued, not
                // dropped, where pipes are local sockets.
                await server.WaitForConnectionAsync(_shutdown.Token);
                try
                {
                    // Reading, handling and writing all use the shutdown token, so Dispose can
                    // interrupt any of the three.
                    var request = await PipeJson.ReadAsync<ConnectorPipeRequest>(server, _shutdown.Token);
                    var response = await HandleAsync(request, _shutdown.Token);
                    await PipeJson.WriteAsync(server, response, _shutdown.Token);
                }
                finally { server.Disconnect(); }
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
                // After an I/O failure the instance is discarded, so the next pass through the
                // loop creates a new one.
                server?.Dispose();
                server = null;
            }
            catch (Exception)
            {
                // A malformed local connection must not terminate the listener.
            }
        }
        // Releases the last instance once shutdown has ended the loop.
        server?.Dispose();
    }

    /// <summary>
    /// Operations beginning with "study-" are matched case-sensitively, while heartbeat, schema and
    /// evaluate ignore case. Study-bind, study-completion, study-evaluate and evaluate also need
    /// their payload, and without it they fall through to the unsupported-operation response.
    /// </summary>
    private async Task<ConnectorPipeResponse> HandleAsync(ConnectorPipeRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var study = StudyRuntime.For(_runtime.Document);
            if (request.Operation == "study-bind" && request.StudyBinding is not null)
            {
                await study.BindProjectAsync(request.StudyBinding);
                return new(request.RequestId, true, Error: null, null, null, null, null, null, null);
            }
            if (request.Operation == "study-completion" && request.StudyCompletion is not null)
            {
                var readyState = await study.PrepareCompletionAsync(request.StudyCompletion);
                return new(request.RequestId, true, Error: null, null, null, null, null, null, readyState);
            }
            if (request.Operation == "study-schema")
            {
                // The study schema is read through StudyRuntime.OnUi, while the other study calls
                // are awaited directly.
                var schema = await StudyRuntime.OnUi(study.Schema);
                return new(request.RequestId, true, Error: null, null, null, null, schema, null, null);
            }
            if (request.Operation == "study-begin")
            {
                // A missing fingerprint is passed as an empty string.
                await study.BeginAsync(request.StudyFingerprint ?? "");
                return new(request.RequestId, true, Error: null, null, null, null, null, null, null);
            }
            if (request.Operation == "study-end")
            {
                await study.EndAsync();
                return new(request.RequestId, true, Error: null, null, null, null, null, null, null);
            }
            if (request.Operation == "study-evaluate" && request.StudyCandidate is not null)
            {
                var result = await study.EvaluateAsync(request.StudyCandidate, cancellationToken);
                return new(request.RequestId, true, Error: null, null, null, null, null, result, null);
            }
            if (request.Operation.Equals("heartbeat", StringComparison.OrdinalIgnoreCase))
            {
                return new(request.RequestId, true, Error: null, Schema: null, EvaluationResult: null, _runtime.Heartbeat(), null, null, null);
            }
            if (request.Operation.Equals("schema", StringComparison.OrdinalIgnoreCase))
            {
                return new(request.RequestId, true, Error: null, _runtime.Schema(), null, null, null, null, null);
            }
            if (request.Operation.Equals("evaluate", StringComparison.OrdinalIgnoreCase) && request.Evaluation is not null)
            {
                var evaluation = await _runtime.EvaluateAsync(request.Evaluation, cancellationToken);
                return new(request.RequestId, true, Error: null, Schema: null, evaluation, null, null, null, null);
            }
            // Each success response fills only the positional slot for its operation and leaves
            // the others null.
            return new(request.RequestId, false, $"Unsupported connector operation '{request.Operation}'.", null, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            // Any exception, including a cancelled evaluation, becomes a failed response with its
            // message instead of propagating to the listener.
            return new(request.RequestId, false, ex.Message, null, null, null, null, null, null);
        }
    }

    public void Dispose()
    {
        // Cancelling ends the listen loop and, through the registration in ListenAsync, disposes
        // the pipe instance.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
