/*
 * Talks to a connector process over a local named pipe, with one request per connection. Each
 * public method opens a fresh client stream and sends a length-prefixed JSON request carrying a
 * new GUID. It then reads one length-prefixed JSON reply, checks that the reply echoes that GUID
 * and reports success, and hands it to a selector that pulls out the expected field. Two private
 * senders share this path; they differ in which request fields they fill and in how the connect
 * step is timed. PipeJson does the framing for both directions of the exchange.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Grasshopper;

public sealed class GrasshopperNamedPipeConnector(
    string pipeName = ConnectorProtocol.DefaultPipeName,
    TimeSpan? connectTimeout = null,
    TimeSpan? evaluationTimeout = null) : IEvaluationConnector, IStudyConnector, IStudyCompletionHost, IStudyProjectHost
{
    private readonly string _pipeName = pipeName;
    /// <summary>
    /// Defaults to 3 seconds. In SendStudyAsync it caps only the connect step; in SendAsync it is
    /// the whole-call budget for schema and heartbeat requests.
    /// </summary>
    private readonly TimeSpan _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(3);
    /// <summary>
    /// The thirty-minute default covers the whole evaluate call, connecting included.
    /// </summary>
    private readonly TimeSpan _evaluationTimeout = evaluationTimeout ?? TimeSpan.FromMinutes(30);

    public Task<ConnectorSchemaMessage> GetSchemaAsync(CancellationToken cancellationToken = default) =>
        SendAsync<ConnectorSchemaMessage>("schema", null, static r => r.Schema ?? throw new InvalidDataException("Connector returned no schema."), _connectTimeout, cancellationToken);

    public Task<ConnectorHeartbeatMessage> GetHeartbeatAsync(CancellationToken cancellationToken = default) =>
        SendAsync<ConnectorHeartbeatMessage>("heartbeat", null, static r => r.Heartbeat ?? throw new InvalidDataException("Connector returned no heartbeat."), _connectTimeout, cancellationToken);

    public Task<EvaluationResultMessage> EvaluateAsync(EvaluateCandidateMessage request, CancellationToken cancellationToken = default)
        => SendAsync("evaluate", request, r => r.EvaluationResult ?? throw new InvalidDataException("Connector returned no evaluation result."), _evaluationTimeout, cancellationToken);

    // --- Study Runner ---
    public Task<StudySchema> GetStudySchemaAsync(CancellationToken token = default)
        => SendStudyAsync("study-schema", null, null, static r => r.StudySchema ?? throw new InvalidDataException("No study schema."), _connectTimeout, token);
    /// <summary>
    /// The selector returns a throwaway value so that operations without a result can reuse the
    /// generic sender; only the ID check and the success flag matter for them.
    /// </summary>
    public Task BeginStudyAsync(string fingerprint, CancellationToken token = default)
        => SendStudyAsync("study-begin", null, fingerprint, static _ => true, _connectTimeout, token);
    /// <summary>
    /// CancelAfter with InfiniteTimeSpan starts no timer, so once connected only the caller's token
    /// can stop a study evaluation. Connecting is still held to the connect timeout.
    /// </summary>
    public Task<StudyResult> EvaluateStudyAsync(StudyCandidate candidate, CancellationToken token = default)
        => SendStudyAsync("study-evaluate", candidate, null, static r => r.StudyResult ?? throw new InvalidDataException("No study result."), System.Threading.Timeout.InfiniteTimeSpan, token);
    public Task EndStudyAsync(CancellationToken token = default)
        => SendStudyAsync("study-end", null, null, static _ => true, _connectTimeout, token);
    /// <summary>
    /// Completion preparation gets a fixed ten-minute budget that does not depend on the
    /// constructor settings.
    /// </summary>
    public Task<StudyCompletionReady> PrepareCompletionAsync(StudyCompletionRequest request, CancellationToken token = default)
        => SendStudyAsync("study-completion", null, null, static r => r.StudyCompletion ?? throw new InvalidDataException("No completion confirmation."), TimeSpan.FromMinutes(10), token, request);
    public Task BindProjectAsync(StudyProjectBinding binding, CancellationToken token = default)
        => SendStudyAsync("study-bind", null, null, static _ => true, _connectTimeout, token, null, binding);

    private async Task<T> SendStudyAsync<T>(string operation, StudyCandidate? candidate,
        string? fingerprint, Func<ConnectorPipeResponse, T> select, TimeSpan timeout,
        CancellationToken token, StudyCompletionRequest? completion = null, StudyProjectBinding? binding = null)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeoutSource.CancelAfter(timeout);
        using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // This is a second, nested budget. timeoutSource bounds the whole exchange and follows the
        // caller's token, while this one adds the shorter connect limit. A stalled connect
        // therefore fails after 3 s by default, even when the overall timeout is infinite.
        using var connectBudget = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token);
        connectBudget.CancelAfter(_connectTimeout);
        await client.ConnectAsync(connectBudget.Token);
        // The fresh GUID is the correlation ID the reply must echo. The null slot is the evaluate
        // payload, which study operations leave empty.
        var request = new ConnectorPipeRequest(Guid.NewGuid(), operation, null, candidate, fingerprint, completion, binding);
        await PipeJson.WriteAsync(client, request, timeoutSource.Token);
        var response = await PipeJson.ReadAsync<ConnectorPipeResponse>(client, timeoutSource.Token);
        if (response.RequestId != request.RequestId) throw new InvalidDataException("Mismatched connector response.");
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "Study request failed.");
        return select(response);
    }

    private async Task<T> SendAsync<T>(
        string operation,
        EvaluateCandidateMessage? evaluation,
        Func<ConnectorPipeResponse, T> select,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Connecting shares the whole-call budget, so an evaluate call may spend up to its full
        // timeout waiting for the server to accept.
        await client.ConnectAsync(timeoutSource.Token);
        var request = new ConnectorPipeRequest(Guid.NewGuid(), operation, evaluation);
        await PipeJson.WriteAsync(client, request, timeoutSource.Token);
        var response = await PipeJson.ReadAsync<ConnectorPipeResponse>(client, timeoutSource.Token);
        if (response.RequestId != request.RequestId)
            throw new InvalidDataException("Connector response correlation ID does not match the request.");
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "Grasshopper connector request failed.");
        return select(response);
    }
}

public static class PipeJson
{
    /// <summary>
    /// The cap is 16 MiB, which is 16,777,216 bytes. It is checked on both write and read.
    /// </summary>
    private const int MaximumMessageBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static async Task WriteAsync<T>(PipeStream stream, T message, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, Options);
        if (payload.Length > MaximumMessageBytes)
            throw new InvalidDataException("Connector message exceeds the 16 MB safety limit.");
        var header = new byte[sizeof(int)];
        // The frame header is the payload length as a 4-byte little-endian int; for example, a
        // 300-byte payload gets the header 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        // Flushing pushes the whole frame out before the caller starts waiting for a reply.
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T> ReadAsync<T>(PipeStream stream, CancellationToken cancellationToken = default)
    {
        var header = new byte[sizeof(int)];
        await ReadExactlyAsync(stream, header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero and negative lengths are rejected before any allocation, and so is anything over
        // the cap. A bad header therefore cannot force an empty frame or a huge buffer.
        if (length <= 0 || length > MaximumMessageBytes)
            throw new InvalidDataException("Connector message length is invalid.");
        var payload = new byte[length];
        await ReadExactlyAsync(stream, payload, cancellationToken);
        // A payload that is JSON null deserializes to null, so it is turned into an error rather
        // than returned.
        return JsonSerializer.Deserialize<T>(payload, Options) ?? throw new InvalidDataException("Connector message could not be deserialized.");
    }

    /// <summary>
    /// A stream read may return fewer bytes than requested, so this loops and fills the buffer from
    /// the current offset until it is full.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer[read..], cancellationToken);
            // A zero-byte read means the peer closed the pipe partway through a frame.
            if (count == 0) throw new EndOfStreamException("Connector pipe closed before the message was complete.");
            read += count;
        }
    }
}
