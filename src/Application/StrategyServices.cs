/*
 * Declares an append-and-fetch store for evaluation results per experiment, and a termination
 * check over an experiment and its history that reports its reason.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IEvaluationHistoryStore
{
    Task AppendAsync( EvaluationResult result, CancellationToken cancellationToken = default );
    Task<IReadOnlyList<EvaluationResult>> GetAsync( Guid experimentId, CancellationToken cancellationToken = default );
}

public interface ITerminationManager
{
    bool ShouldTerminate( ExperimentSnapshot experiment, IReadOnlyList<EvaluationResult> history, out string reason );
}
