/*
 * One connector pipe reply, matched to its request by RequestId; payload fields default to null so
 * a reply fills only what it carries.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Protocol;

public sealed record ConnectorPipeResponse(
    Guid RequestId,
    bool Success,
    string? Error = null,
    ConnectorSchemaMessage? Schema = null,
    EvaluationResultMessage? EvaluationResult = null,
    ConnectorHeartbeatMessage? Heartbeat = null,
    StudySchema? StudySchema = null,
    StudyResult? StudyResult = null,
    StudyCompletionReady? StudyCompletion = null);
