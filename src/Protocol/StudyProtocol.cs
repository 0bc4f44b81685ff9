/*
 * Immutable records that carry a study's candidate cases, captured images, mesh shapes and
 * per-case results, plus a completion request.
 */
using System.Collections.Generic;

namespace Telretec.AltaVex.Protocol
{
    /// <summary>
    /// TimeoutSeconds defaults to 30 * 60 = 1800 seconds, or thirty minutes per candidate.
    /// </summary>
    public sealed record StudyCandidate(System.Guid StudyId, long Index, System.Guid CaseId, IReadOnlyDictionary<string, decimal> Values, int TimeoutSeconds = 30 * 60);
    public sealed record StudyCapture(string Key, string Name, string SettingsHash);
    public sealed record StudyImage(string Key, string Name, byte[] Png, string? Error = null);
    public sealed record MeshData(string Name, double[][] Vertices, int[][] Faces);
    /// <summary>
    /// Any output key may map to null; Status defaults to Completed, while ReusedFrom and Images
    /// stay null unless set.
    /// </summary>
    public sealed record StudyResult(System.Guid StudyId, long Index, System.Guid CaseId, IReadOnlyDictionary<string, double?> Outputs, IReadOnlyList<MeshData> Shapes, string Units, double DurationMilliseconds, string? Error = null, CaseStatus Status = CaseStatus.Completed, System.Guid? ReusedFrom = null, IReadOnlyList<StudyImage>? Images = null);
    public sealed record StudyCompletionRequest(string ResultsFolder, string Fingerprint, bool ClosingHost, bool Baseline = false);
}
