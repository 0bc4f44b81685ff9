/*
 * Immutable problem description that groups variable, objective and constraint definitions,
 * alongside enums for variable kinds and objective directions.
 */
namespace Telretec.AltaVex.Domain;

public sealed record ProblemDefinition(
    string Name,
    IReadOnlyList<VariableDefinition> Variables,
    IReadOnlyList<ObjectiveDefinition> Objectives,
    IReadOnlyList<ConstraintDefinition> Constraints)
{
    /// <summary>
    /// True only when more than one objective exists, so a list of zero or one objective gives
    /// false.
    /// </summary>
    public bool IsMultiObjective => Objectives.Count > 1;
}

public enum VariableType { Continuous, Integer, Ordinal, Categorical, Boolean }
public enum ObjectiveDirection { Minimize, Maximize, Target }
