/*
 * Defines the states of experiments and evaluations, plus the two pause modes: waiting for the
 * current evaluation or stopping immediately.
 */
namespace Telretec.AltaVex.Domain;

public enum ExperimentState
{
    Draft,
    Validated,
    Diagnosing,
    Characterized,
    StrategySelected,
    Ready,
    Running,
    Pausing,
    Paused,
    WaitingForWorker,
    Completed,
    Failed
}

public enum EvaluationStatus
{
    Created,
    Queued,
    Dispatched,
    Running,
    Completed,
    Failed,
    Infeasible,
    TimedOut,
    Cancelled,
    Interrupted
}

public enum PauseMode
{
    AfterCurrentEvaluation,
    Immediate
}
