/*
 * Immutable record for one variable: name, type, optional minimum and maximum, and optional list
 * of choices.
 */
namespace Telretec.AltaVex.Domain;

public sealed record VariableDefinition(
    string Name,
    VariableType Type,
    double? Minimum = null,
    double? Maximum = null,
    IReadOnlyList<string>? Choices = null);
