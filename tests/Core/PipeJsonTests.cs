using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using Telretec.AltaVex.Grasshopper;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class PipeJsonTests
{
    static async Task OverPipe(Func<NamedPipeServerStream, NamedPipeClientStream, Task> use)
    {
        var name = "altavex-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        var accepted = server.WaitForConnectionAsync();
        await client.ConnectAsync(5000);
        await accepted;
        // A frame the reader never finishes fails the test instead of hanging it.
        var work = use(server, client);
        if (await Task.WhenAny(work, Task.Delay(10_000)) != work) throw new TimeoutException("The pipe exchange did not finish.");
        await work;
    }

    static Task WriteFrame(Stream stream, int length, int payloadBytes = 0)
    {
        var frame = new byte[4 + payloadBytes];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        return stream.WriteAsync(frame, 0, frame.Length);
    }

    static Task<ConnectorPipeRequest> Read(PipeStream stream) => PipeJson.ReadAsync<ConnectorPipeRequest>(stream);

    [Fact]
    public Task RoundTripsARequestOverANamedPipe() => OverPipe(async (server, client) =>
    {
        var candidate = new StudyCandidate(Guid.NewGuid(), 3, Guid.NewGuid(), new Dictionary<string, decimal> { ["width"] = 1.25m });
        var sent = new ConnectorPipeRequest(Guid.NewGuid(), "study-evaluate", StudyCandidate: candidate, StudyFingerprint: "fp");
        await PipeJson.WriteAsync(client, sent);
        var received = await Read(server);
        Assert.Equal((sent.RequestId, "study-evaluate", "fp", candidate.CaseId, 1.25m),
            (received.RequestId, received.Operation, received.StudyFingerprint, received.StudyCandidate!.CaseId, received.StudyCandidate.Values["width"]));
    });

    [Fact]
    public Task FrameIsALittleEndianLengthThenCamelCaseJson() => OverPipe(async (server, client) =>
    {
        var id = Guid.NewGuid();
        await PipeJson.WriteAsync(server, new ConnectorPipeRequest(id, "heartbeat"));
        server.Dispose();
        var frame = new MemoryStream();
        await client.CopyToAsync(frame);
        var bytes = frame.ToArray();
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        Assert.StartsWith($"{{\"requestId\":\"{id}\",\"operation\":\"heartbeat\"", Encoding.UTF8.GetString(bytes, 4, bytes.Length - 4));
    });

    [Fact]
    public Task ReadRefusesEmptyOrOversizedLengthsAndTruncatedFrames() => OverPipe(async (server, client) =>
    {
        await WriteFrame(server, 0);
        await WriteFrame(server, 16 * 1024 * 1024 + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(client));
        await Assert.ThrowsAsync<InvalidDataException>(() => Read(client));
        await WriteFrame(server, 100, payloadBytes: 10);
        server.Dispose();
        await Assert.ThrowsAsync<EndOfStreamException>(() => Read(client));
    });
}
