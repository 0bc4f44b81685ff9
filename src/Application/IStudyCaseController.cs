/*
 * Declares a single asynchronous operation that restores a study case's inputs from a candidate.
 */
using System.Threading;
using System.Threading.Tasks;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public interface IStudyCaseController
{
    Task RestoreCaseInputsAsync(StudyCandidate candidate, CancellationToken token = default);
}
