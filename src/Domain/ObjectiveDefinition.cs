/*
 * Immutable record pairing an objective name with its direction and an optional target value.
 */
namespace Telretec.AltaVex.Domain;

public sealed record ObjectiveDefinition(
    string Name,
    ObjectiveDirection Direction,
    double? Target = null);
