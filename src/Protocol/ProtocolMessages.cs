using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Protocol;

/// <summary>
/// Evaluation result for a single candidate of an experiment.
/// </summary>
public sealed record EvaluationResultMessage(
    Guid ExperimentId,
    Guid CandidateId,
    IReadOnlyDictionary<string, double> Objectives,
    IReadOnlyDictionary<string, double> ConstraintViolations,
    EvaluationStatus Status,
    double DurationMilliseconds,
    string? Error = null,
    IReadOnlyDictionary<string, double>? ReportedValues = null);

/// <summary>
/// Periodic liveness signal from a connector.
/// </summary>
public sealed record ConnectorHeartbeatMessage(
    string WorkerId,
    string Platform,
    DateTimeOffset Timestamp,
    bool Ready);

/// <summary>
/// Command addressed to an experiment.
/// </summary>
public sealed record ExperimentCommandMessage(
    Guid ExperimentId,
    string Command);

/// <summary>
/// Experiment state notification.
/// </summary>
public sealed record ExperimentStatusMessage(
    Guid ExperimentId,
    ExperimentState State,
    int EvaluationCount,
    string? Detail);

/// <summary>
/// Capabilities a connector advertises.
/// </summary>
public sealed record ConnectorCapabilities(
    bool SupportsCancellation,
    bool SupportsProgress,
    bool SupportsParallelEvaluation,
    bool SupportsLivePreview,
    bool SupportsBatchEvaluation);
