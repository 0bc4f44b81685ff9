/*
 * Declares saving recovery checkpoints and restoring an experiment's latest one, where the restore
 * may return null.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface ICheckpointStore
{
    Task SaveAsync( RecoveryCheckpoint checkpoint, CancellationToken cancellationToken = default );

    Task<RecoveryCheckpoint?> RestoreLatestAsync( Guid experimentId, CancellationToken cancellationToken = default );
}
