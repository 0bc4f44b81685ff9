/*
 * Declares the persistence and side-effect ports a study runner works through. A reuse store may
 * return an earlier result for a candidate under a schema, and the committer accepts a result
 * together with the updated experiment and optimizer state in a single call.
 */
using Telretec.AltaVex.Domain;
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

/// <summary>
/// Because it extends IStudyResultSink, every study store must also implement InitializeAsync and
/// AppendAsync besides loading, saving and marking candidates started.
/// </summary>
public interface IStudyStore : IStudyResultSink
{
    Task<StudySession> LoadAsync( CancellationToken token = default );

    Task SaveSessionAsync( StudySession session, CancellationToken token = default );

    Task MarkStartedAsync( StudyCandidate candidate, CancellationToken token = default );
}

public interface IStudyResultSink
{
    Task InitializeAsync( Guid studyId, StudySchema schema, CancellationToken token = default );

    Task AppendAsync( StudyCandidate candidate, StudyResult result, CancellationToken token = default );
}

public interface IStudyReuseStore
{
    Task<StudyResult?> FindReusableAsync( StudyCandidate candidate, StudySchema schema, CancellationToken token = default );
}

public interface IAtomicEvaluationCommitter
{
    Task AcceptAsync( EvaluationResult result,
        ExperimentSnapshot updatedExperiment,
        OptimizerStateSnapshot optimizerState,
        CancellationToken cancellationToken = default );
}

/// <summary>
/// Groups the completion side effects: saving models to a folder under a fingerprint, closing a
/// host process by id, and shutting down.
/// </summary>
public interface IStudyCompletionActions
{
    Task<StudyCompletionReady> SaveModelsAsync( string folder,
        string fingerprint,
        bool closingHost,
        CancellationToken token );

    Task CloseHostAsync( int processId, CancellationToken token );

    Task ShutdownAsync( CancellationToken token );
}
