/*
 * Decides whether an experiment stops. The evaluation cap is checked first, then the failure cap,
 * and only after both does the convergence monitor supply the decision and the reason.
 */
using Telretec.AltaVex.Domain;
namespace Telretec.AltaVex.Application;
/// <summary>Enforces hard caps and delegates all convergence judgement to the monitor.</summary>
public sealed class TerminationManager : ITerminationManager
{
    private readonly IConvergenceMonitor _convergenceMonitor;
    public TerminationManager(IConvergenceMonitor convergenceMonitor) => _convergenceMonitor = convergenceMonitor;
    public bool ShouldTerminate(ExperimentSnapshot experiment, IReadOnlyList<EvaluationResult> history, out string reason)
    {
        // The caps use >=, so a maximum of 100 stops once the 100th evaluation is counted.
        if (experiment.EvaluationCount >= experiment.Termination.MaximumEvaluations)
        {
            reason = "Evaluation hard cap reached.";
            return true;
        }
        if (experiment.FailureCount >= experiment.Termination.MaximumFailures)
        {
            reason = "Failure hard cap reached.";
            return true;
        }
        return _convergenceMonitor.HasConverged(experiment, history, out reason);
    }
}
