/*
 * Declares a convergence test over an experiment and its history, with the reason returned through
 * an out parameter.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IConvergenceMonitor
{
    bool HasConverged( ExperimentSnapshot experiment, IReadOnlyList<EvaluationResult> history, out string reason );
}
