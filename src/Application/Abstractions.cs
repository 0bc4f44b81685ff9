/*
 * Declares two asynchronous ports: one saves experiment snapshots and looks them up by id, where
 * the lookup may return null, and one enqueues and dequeues candidates.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IExperimentRepository
{
    Task SaveAsync( ExperimentSnapshot snapshot, CancellationToken cancellationToken = default );
    Task<ExperimentSnapshot?> GetAsync( Guid id, CancellationToken cancellationToken = default );
}

public interface ICandidateQueue
{
    ValueTask EnqueueAsync( Candidate candidate, CancellationToken cancellationToken = default );
    ValueTask<Candidate> DequeueAsync( CancellationToken cancellationToken = default );
}
