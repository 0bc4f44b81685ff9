/*
 * Declares an asynchronous call that sends a candidate-evaluation protocol message and returns the
 * matching result message.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public interface IEvaluationConnector
{
    Task<EvaluationResultMessage> EvaluateAsync( EvaluateCandidateMessage request, CancellationToken cancellationToken = default );
}
