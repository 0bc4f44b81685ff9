/*
 * Immutable record describing one optimizer: identifying strings, plus flags for single or multi
 * objective, supported variable types, constraints and population use.
 */
namespace Telretec.AltaVex.Domain;

public sealed record OptimizerDescriptor(
    string Key,
    string DisplayName,
    string Family,
    string Version,
    bool SupportsSingleObjective,
    bool SupportsMultiObjective,
    IReadOnlySet<VariableType> SupportedVariableTypes,
    bool SupportsConstraints,
    bool IsPopulationBased,
    string Summary);
