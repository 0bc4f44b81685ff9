/*
 * Reads all case reports as a read-only list, and retries one failed case given its candidate and
 * result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public interface IStudyReportStore
{
    Task<IReadOnlyList<StudyCaseReport>> ReadReportAsync(CancellationToken token = default);
    Task RetryFailedCaseAsync(StudyCandidate candidate, StudyResult result, CancellationToken token = default);
}
