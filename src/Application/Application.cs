/*
 * Supplies fixed placeholder implementations of problem analysis, algorithm recommendation and
 * convergence monitoring, none of which evaluate a model. The analyzer reports the variable count,
 * objective mode and type mixing, with fixed unknown texts and low confidence. The recommender
 * filters the optimizer catalog by compatibility, and the monitor never allows stopping.
 */
using Telretec.AltaVex.Domain;
namespace Telretec.AltaVex.Application;
/// <summary>Deterministic diagnostic analysis. It performs no Grasshopper evaluation.</summary>
public sealed class PlaceholderProblemAnalyzer : IProblemAnalyzer
{
    public Task<ProblemCharacteristics> AnalyzeAsync(ProblemDefinition problem, CancellationToken cancellationToken = default)
    {
        // True only when at least two distinct variable types appear, so an empty or single-type
        // variable list gives false.
        var hasMixedVariableTypes = problem.Variables.Select(x => x.Type).Distinct().Count() > 1;
        return Task.FromResult(new ProblemCharacteristics(
            problem.Variables.Count,
            problem.IsMultiObjective,
            hasMixedVariableTypes,
            "Unknown — diagnostic placeholder",
            "Unknown — replication required",
            "Unknown — timing required",
            ObjectiveCorrelation: null,
            Confidence: 0.25));
    }
}
/// <summary>Compatibility-based ranking without performance claims or a network dependency.</summary>
public sealed class RuleBasedAlgorithmRecommender : IAlgorithmRecommender
{
    /// <summary>
    /// Keeps optimizers that support the problem's objective mode and every declared variable type,
    /// then ranks the survivors 1, 2, 3 in catalog order. With no variables the type filter passes
    /// everything, and when nothing matches the list is empty.
    /// </summary>
    public IReadOnlyList<AlgorithmRecommendation> Recommend(ProblemDefinition problem, ProblemCharacteristics characteristics, IOptimizerCatalog catalog) =>
        catalog.All
            .Where(x => problem.IsMultiObjective ? x.SupportsMultiObjective : x.SupportsSingleObjective)
            .Where(x => problem.Variables.All(v => x.SupportedVariableTypes.Contains(v.Type)))
            .Select((optimizer, index) => new AlgorithmRecommendation(
                optimizer.Key, optimizer.DisplayName, index + 1,
                problem.IsMultiObjective ? "Compatible with the declared multi-objective problem." : "Compatible with the declared single-objective problem.",
                "Placeholder ranking; replace with evidence from diagnostic sampling.",
                0.35))
            .ToList();
}
/// <summary>Conservative diagnostic policy. It refuses automatic stopping until real metrics exist.</summary>
public sealed class PlaceholderConvergenceMonitor : IConvergenceMonitor
{
    public bool HasConverged(ExperimentSnapshot experiment, IReadOnlyList<EvaluationResult> history, out string reason)
    {
        reason = "No convergence: placeholder monitor has insufficient history.";
        return false;
    }
}
