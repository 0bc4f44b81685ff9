/*
 * Immutable named constraint with a relation, a threshold and a tolerance that defaults to zero.
 */
namespace Telretec.AltaVex.Domain;

public sealed record ConstraintDefinition(string Name, string Relation, double Threshold, double Tolerance = 0.0);
