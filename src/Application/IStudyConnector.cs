/*
 * Declares a study connector that supplies the study schema, begins a study under a fingerprint,
 * evaluates one candidate per call into a result, and ends the study.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public interface IStudyConnector
{
    Task<StudySchema> GetStudySchemaAsync( CancellationToken token = default );

    Task BeginStudyAsync( string fingerprint, CancellationToken token = default );

    Task<StudyResult> EvaluateStudyAsync( StudyCandidate candidate, CancellationToken token = default );

    Task EndStudyAsync( CancellationToken token = default );
}
