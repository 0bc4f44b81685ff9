using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Domain;

/// <summary>
/// A self-contained snapshot of an experiment's state that a fresh process can
/// use to continue where a previous session stopped.
/// </summary>
/// <param name="CheckpointId">Identifier of the checkpoint.</param>
/// <param name="ExperimentId">Owning experiment identifier.</param>
/// <param name="EvaluationSequence">Count of completed evaluations.</param>
/// <param name="CreatedAt">Timestamp of the checkpoint.</param>
/// <param name="Experiment">Experiment definition snapshot.</param>
/// <param name="OptimizerState">Algorithm continuation state.</param>
/// <param name="QueuedCandidates">Unevaluated candidates.</param>
/// <param name="ConvergenceStateJson">Convergence state.</param>
/// <param name="TerminationStateJson">Termination state.</param>
/// <param name="AltaVexVersion">AltaVex host version.</param>
/// <param name="ConnectorVersion">Grasshopper connector version.</param>
/// <param name="ProtocolVersion">IPC protocol version.</param>
/// <param name="SchemaVersion">Checkpoint schema version.</param>
/// <param name="ModelFingerprint">Optional model fingerprint.</param>
public sealed record RecoveryCheckpoint(
    Guid CheckpointId,
    Guid ExperimentId,
    long EvaluationSequence,
    DateTimeOffset CreatedAt,
    ExperimentSnapshot Experiment,
    OptimizerStateSnapshot OptimizerState,
    IReadOnlyList<Candidate> QueuedCandidates,
    string ConvergenceStateJson,
    string TerminationStateJson,
    string AltaVexVersion,
    string ConnectorVersion,
    string ProtocolVersion,
    string SchemaVersion,
    string? ModelFingerprint = null);
