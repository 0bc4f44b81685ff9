/*
 * Immutable records describe one variable and one response of a connector schema, each tagged with
 * the component instance it belongs to.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Protocol;

/// <summary>
/// Both bounds are nullable, so either limit may be absent.
/// </summary>
public sealed record ConnectorVariableSchema(
    string Key,
    string Name,
    VariableType Type,
    double? Minimum,
    double? Maximum,
    IReadOnlyList<string> Choices,
    Guid ComponentInstanceId)
{
}

public sealed record ConnectorResponseSchema(
    string Key,
    string Name,
    string Role,
    ObjectiveDirection Direction,
    double? Target,
    string Relation,
    double? Threshold,
    double Tolerance,
    string Unit,
    Guid ComponentInstanceId)
{
}
