using Grasshopper;
using Grasshopper.Kernel;

namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>Installs AltaVex category branding before Grasshopper builds component tabs.</summary>
public sealed class AltaVexPriority : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        // Must run in PriorityLoad, before Grasshopper builds its tabs, or the "AltaVex" tab
        // gets no icon and no short name.
        Instances.ComponentServer.AddCategoryIcon("AltaVex", ComponentIcons.Get("logo"));
        Instances.ComponentServer.AddCategoryShortName("AltaVex", "Nexo");
        return GH_LoadingInstruction.Proceed;
    }
}
