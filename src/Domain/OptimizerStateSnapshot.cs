/*
 * Immutable optimizer state serialized as JSON, tagged with algorithm key, version, evaluation
 * sequence and optional random-generator state.
 */
namespace Telretec.AltaVex.Domain;

public sealed record OptimizerStateSnapshot(
    string AlgorithmKey,
    string AlgorithmVersion,
    long EvaluationSequence,
    string StateJson,
    string? RandomGeneratorState = null);
