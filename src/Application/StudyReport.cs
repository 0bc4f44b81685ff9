using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

/// <summary>One stored study case and its reconstructed solver result.</summary>
public sealed record StudyCaseReport(
    StudyCandidate Candidate,
    StudyResult Result);

/// <summary>
/// CaseNumber identifies which stored case the warning message is about.
/// </summary>
public sealed record StudyReportWarning(long CaseNumber, string Message);
