/*
 * Declares an asynchronous analysis step that derives problem characteristics from a problem
 * definition.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IProblemAnalyzer
{
    Task<ProblemCharacteristics> AnalyzeAsync( ProblemDefinition problem, CancellationToken cancellationToken = default );
}
