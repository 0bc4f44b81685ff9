/*
 * Immutable candidate point holding named variable values for one experiment, starting as Created.
 */
namespace Telretec.AltaVex.Domain;

public sealed record Candidate(
    Guid Id,
    Guid ExperimentId,
    IReadOnlyDictionary<string, object> Values,
    EvaluationStatus Status = EvaluationStatus.Created);
