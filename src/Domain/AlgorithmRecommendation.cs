using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Domain;

/// <summary>
/// A ranked recommendation for a compatible optimization algorithm.
/// </summary>
/// <param name="AlgorithmKey">Stable identifier of the algorithm.</param>
/// <param name="DisplayName">Human-readable algorithm name.</param>
/// <param name="Rank">Rank within the recommendation list.</param>
/// <param name="Reason">Explanation of why this algorithm suits the current problem.</param>
/// <param name="Caution">Known limitation or risk of this algorithm for the current problem.</param>
/// <param name="Confidence">Confidence in this specific recommendation.</param>
public sealed record AlgorithmRecommendation(
    string AlgorithmKey,
    string DisplayName,
    int Rank,
    string Reason,
    string Caution,
    double Confidence);
