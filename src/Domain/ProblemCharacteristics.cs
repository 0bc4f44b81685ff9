using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Domain;

/// <summary>
/// Inferred characteristics of an optimization problem.
/// </summary>
/// <param name="Dimension">Number of decision variables.</param>
/// <param name="IsMultiObjective">Whether more than one objective is present.</param>
/// <param name="HasMixedVariables">Whether the problem mixes variable kinds.</param>
/// <param name="Smoothness">Smoothness label.</param>
/// <param name="Noise">Noise label.</param>
/// <param name="EvaluationCost">Evaluation cost label.</param>
/// <param name="ObjectiveCorrelation">Correlation between objectives, if known.</param>
/// <param name="Confidence">Confidence in these estimates.</param>
public sealed record ProblemCharacteristics(
    int Dimension,
    bool IsMultiObjective,
    bool HasMixedVariables,
    string Smoothness,
    string Noise,
    string EvaluationCost,
    double? ObjectiveCorrelation,
    double Confidence);
