/*
 * Immutable outcome of evaluating one candidate, with objective values and constraint violations
 * keyed by name, plus status, elapsed time and an optional error.
 */
namespace Telretec.AltaVex.Domain;

public sealed record EvaluationResult(
    Guid ExperimentId,
    Guid CandidateId,
    IReadOnlyDictionary<string, double> Objectives,
    IReadOnlyDictionary<string, double> ConstraintViolations,
    EvaluationStatus Status,
    TimeSpan Duration,
    string? Error = null);
