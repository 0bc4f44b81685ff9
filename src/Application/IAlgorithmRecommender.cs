/*
 * Declares a recommender that returns a read-only list of algorithm recommendations for a problem,
 * given its characteristics and an optimizer catalog.
 */
using Telretec.AltaVex.Domain;

namespace Telretec.AltaVex.Application;

public interface IAlgorithmRecommender
{
    IReadOnlyList<AlgorithmRecommendation> Recommend( ProblemDefinition problem,
        ProblemCharacteristics characteristics,
        IOptimizerCatalog catalog );
}
