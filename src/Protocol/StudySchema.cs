/*
 * Describes a study's variables, outputs, shapes and linked parts, and maps each variable's range
 * or explicit value list to indexed values.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Telretec.AltaVex.Protocol;

public sealed record StudyVariable(
    string Key,
    string Name,
    decimal Minimum,
    decimal Maximum,
    decimal Step,
    string Description = "",
    string Unit = "",
    string Source = "slider",
    IReadOnlyList<decimal>? Values = null)
{
    /// <summary>
    /// Explicit Values win; otherwise this counts grid points from Minimum, e.g. 0 to 1 by 0.3
    /// gives floor(3.33)+1 = 4 (0, 0.3, 0.6, 0.9); a zero Step throws.
    /// </summary>
    public long Count => Values?.Count ?? checked((long)decimal.Floor((Maximum - Minimum) / Step) + 1);

    /// <summary>
    /// Grid values are computed without a range check, so indexes at or past Count go beyond
    /// Maximum; list indexes outside int range throw OverflowException.
    /// </summary>
    public decimal ValueAt(long index) => Values is null ? Minimum + index * Step : Values[checked((int)index)];
}

public sealed record StudySchema(
    string DocumentName,
    string Fingerprint,
    IReadOnlyList<StudyVariable> Variables,
    IReadOnlyList<string> Outputs,
    IReadOnlyList<string> Shapes,
    string ProjectName = "",
    bool SupportsCompletion = false,
    StudyProjectLink? Project = null,
    IReadOnlyList<StudyModelPart>? ModelParts = null,
    string? LegacyFingerprint = null,
    string? VerifiedPreviousFingerprint = null,
    IReadOnlyList<StudyCapture>? Captures = null);
