using Telretec.AltaVex.Application;
using Telretec.AltaVex.Domain;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class StrategyTests
{
    sealed class Catalog(params OptimizerDescriptor[] all) : IOptimizerCatalog
    {
        public IReadOnlyList<OptimizerDescriptor> All => all;
        public IOptimizer CreateRequired(string key, int? seed = null) => throw new NotSupportedException();
    }

    static OptimizerDescriptor Optimizer(string key, bool single, bool multi, params VariableType[] types) =>
        new(key, key, "family", "1", single, multi, new Set<VariableType>(types), false, false, "");

    static readonly Catalog Optimizers = new(
        Optimizer("nsga", false, true, VariableType.Continuous, VariableType.Integer),
        Optimizer("cmaes", true, false, VariableType.Continuous, VariableType.Integer),
        Optimizer("moead", true, true, VariableType.Continuous),
        Optimizer("random", true, true, VariableType.Continuous, VariableType.Integer, VariableType.Categorical));

    static ProblemDefinition Problem(int objectives, params VariableType[] types) => new("p",
        types.Select((type, i) => new VariableDefinition("v" + i, type)).ToList(),
        Enumerable.Range(0, objectives).Select(i => new ObjectiveDefinition("o" + i, ObjectiveDirection.Minimize)).ToList(), []);

    [Fact]
    public async Task AnalyzesProblemThenRanksCompatibleOptimizersInCatalogOrder()
    {
        var problem = Problem(2, VariableType.Continuous, VariableType.Integer, VariableType.Continuous);
        var traits = await new PlaceholderProblemAnalyzer().AnalyzeAsync(problem);
        Assert.Equal(new ProblemCharacteristics(3, true, true, "Unknown — diagnostic placeholder",
            "Unknown — replication required", "Unknown — timing required", null, 0.25), traits);

        var picks = new RuleBasedAlgorithmRecommender().Recommend(problem, traits, Optimizers);
        Assert.Equal(new[] { ("nsga", 1), ("random", 2) }, picks.Select(p => (p.AlgorithmKey, p.Rank)));
    }

    [Fact]
    public async Task SingleObjectiveProblemOfOneVariableTypeUsesSingleObjectiveOptimizers()
    {
        var problem = Problem(1, VariableType.Continuous, VariableType.Continuous);
        var traits = await new PlaceholderProblemAnalyzer().AnalyzeAsync(problem);
        Assert.False(traits.IsMultiObjective || traits.HasMixedVariables);
        var picks = new RuleBasedAlgorithmRecommender().Recommend(problem, traits, Optimizers);
        Assert.Equal(new[] { ("cmaes", 1), ("moead", 2), ("random", 3) }, picks.Select(p => (p.AlgorithmKey, p.Rank)));
    }

    [Fact]
    public void TerminationChecksEvaluationCapThenFailureCapThenTheNeverConvergingMonitor()
    {
        (bool, string) Check(int evaluations, int failures)
        {
            var run = new ExperimentSnapshot(Guid.NewGuid(), Problem(1), ExperimentState.Running, "nsga",
                evaluations, failures, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, new TerminationPolicy(MaximumEvaluations: 10, MaximumFailures: 3));
            return (new TerminationManager(new PlaceholderConvergenceMonitor()).ShouldTerminate(run, [], out var reason), reason);
        }

        Assert.Equal((false, "No convergence: placeholder monitor has insufficient history."), Check(9, 2));
        Assert.Equal((true, "Failure hard cap reached."), Check(5, 3));
        Assert.Equal((true, "Evaluation hard cap reached."), Check(10, 3));
    }
}
