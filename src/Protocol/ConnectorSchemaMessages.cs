/*
 * Immutable records carry a connector's schema message and its pipe requests; the schema message
 * bundles the variable and response records with version, worker and document identity.
 */
using Telretec.AltaVex.Domain;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Protocol;

/// <summary>
/// Variables and Responses hold the per-item schema records, each keeping its own
/// ComponentInstanceId.
/// </summary>
public sealed record ConnectorSchemaMessage(
    string ProtocolVersion,
    string ConnectorVersion,
    string WorkerId,
    string DocumentName,
    string DocumentFingerprint,
    IReadOnlyList<ConnectorVariableSchema> Variables,
    IReadOnlyList<ConnectorResponseSchema> Responses,
    ConnectorCapabilities Capabilities)
{
}

/// <summary>
/// Every payload parameter defaults to null, so a request can be built from just RequestId and
/// Operation plus whichever payloads it needs.
/// </summary>
public sealed record ConnectorPipeRequest(
    Guid RequestId,
    string Operation,
    EvaluateCandidateMessage? Evaluation = null,
    StudyCandidate? StudyCandidate = null,
    string? StudyFingerprint = null,
    StudyCompletionRequest? StudyCompletion = null,
    StudyProjectBinding? StudyBinding = null)
{
}
