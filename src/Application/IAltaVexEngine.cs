/*
 * Declares the engine's experiment lifecycle as asynchronous calls keyed by experiment id: create
 * from a problem and termination policy, then analyze, recommend, select a strategy by algorithm
 * key, evaluate one candidate per call, pause and resume. Every call except evaluation returns the
 * updated snapshot.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IAltaVexEngine
{
    Task<ExperimentSnapshot> CreateAsync( ProblemDefinition problem, TerminationPolicy termination, CancellationToken cancellationToken = default );

    Task<ExperimentSnapshot> AnalyzeAsync( Guid experimentId, CancellationToken cancellationToken = default );

    Task<ExperimentSnapshot> RecommendAsync( Guid experimentId, CancellationToken cancellationToken = default );

    Task<ExperimentSnapshot> SelectStrategyAsync( Guid experimentId, string algorithmKey, CancellationToken cancellationToken = default );

    Task<EvaluationResult> EvaluateNextAsync( Guid experimentId, CancellationToken cancellationToken = default );

    /// <summary>
    /// Pausing defaults to waiting for the evaluation in progress rather than stopping immediately.
    /// </summary>
    Task<ExperimentSnapshot> PauseAsync( Guid experimentId, PauseMode mode = PauseMode.AfterCurrentEvaluation, CancellationToken cancellationToken = default );

    Task<ExperimentSnapshot> ResumeAsync( Guid experimentId, CancellationToken cancellationToken = default );
}
