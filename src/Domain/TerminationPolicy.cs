/*
 * Holds the limits that bound an experiment run, each with a default value.
 */
namespace Telretec.AltaVex.Domain;

public sealed record TerminationPolicy(
    int MaximumEvaluations = 500,
    TimeSpan? MaximumRuntime = null,
    int StagnationWindow = 20,
    double ImprovementTolerance = 0.005,
    int MaximumFailures = 10);
