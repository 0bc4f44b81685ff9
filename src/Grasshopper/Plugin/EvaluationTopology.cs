/*
 * Walks upstream from the root objects through the wires feeding them, lazily yielding each
 * reachable active object once, depth-first.
 */
using Grasshopper.Kernel;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class EvaluationTopology
{
    internal static IEnumerable<IGH_ActiveObject> Collect(
        IEnumerable<IGH_ActiveObject> objects,
        IEnumerable<Guid> rootIds)
    {
        var ids = rootIds.ToHashSet();
        var pending = new Stack<IGH_ActiveObject>(objects.Where(obj =>
            ids.Contains(obj.InstanceGuid)));
        var seen = new HashSet<Guid>();
        while (pending.TryPop(out var obj))
        {
            // Skipping already-seen objects stops wire cycles and shared upstream sources from
            // repeating or looping forever.
            if (!seen.Add(obj.InstanceGuid)) continue;
            yield return obj;
            // A component contributes its input parameters' sources, and a free-standing parameter
            // contributes its own.
            IEnumerable<IGH_Param> owned = obj is GH_Component component
                ? component.Params.Input.Cast<IGH_Param>()
                : obj is IGH_Param param ? [param] : [];
            foreach (var source in owned.SelectMany(param => param.Sources))
                if (source.Attributes.GetTopLevel.DocObject is IGH_ActiveObject upstream)
                    pending.Push(upstream);
        }
    }
}
