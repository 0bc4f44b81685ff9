/*
 * An immutable snapshot of one experiment. It holds the problem, the state, the chosen algorithm,
 * the evaluation and failure counts, timestamps and termination limits, plus optional analysis
 * results and the last event.
 */
namespace Telretec.AltaVex.Domain;

public sealed record ExperimentSnapshot(
    Guid Id,
    ProblemDefinition Problem,
    ExperimentState State,
    string? SelectedAlgorithm,
    int EvaluationCount,
    int FailureCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    TerminationPolicy Termination,
    ProblemCharacteristics? Characteristics = null,
    IReadOnlyList<AlgorithmRecommendation>? Recommendations = null,
    string? LastEvent = null);
