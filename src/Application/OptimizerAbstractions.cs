/*
 * Declares an ask-tell optimizer contract: an optimizer is initialized with a problem and prior
 * history, asked for candidates, told results, and saves or reloads its state at an evaluation
 * sequence. Plugins create optimizers with an optional seed, and a catalog lists descriptors and
 * creates one by key.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IOptimizer
{
    OptimizerDescriptor Descriptor { get; }

    void Initialize( ProblemDefinition problem, IReadOnlyList<EvaluationResult> history );

    Candidate Ask( Guid experimentId );

    void Tell( EvaluationResult result );

    OptimizerStateSnapshot SaveState( long evaluationSequence );

    void LoadState( ProblemDefinition problem, OptimizerStateSnapshot state );
}

public interface IOptimizerPlugin
{
    OptimizerDescriptor Descriptor { get; }

    IOptimizer Create( int? seed = null );
}

public interface IOptimizerCatalog
{
    IReadOnlyList<OptimizerDescriptor> All { get; }

    IOptimizer CreateRequired( string key, int? seed = null );
}
