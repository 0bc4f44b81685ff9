/*
 * Declares two host ports: one prepares study completion from a request and returns a ready
 * message, and the other binds a study project.
 */
using Telretec.AltaVex.Protocol;

namespace Telretec.AltaVex.Application;

public interface IStudyCompletionHost
{
    Task<StudyCompletionReady> PrepareCompletionAsync( StudyCompletionRequest request,
        CancellationToken token = default );
}

public interface IStudyProjectHost
{
    Task BindProjectAsync( StudyProjectBinding binding, CancellationToken token = default );
}
