using Grasshopper.Kernel;

namespace Telretec.AltaVex.Grasshopper.Plugin;

using System;
using System.Drawing;

public sealed class AltaVexAssemblyInfo : GH_AssemblyInfo
{
    public override string Name => "AltaVex";
    public override Bitmap Icon => ComponentIcons.Get("logo");
    public override string Description => "Bidirectional Grasshopper evaluation connector for AltaVex by TelreTec.";
    public override Guid Id => new("BE1D6AC1-D16D-4FCB-B411-05EB3DE5C66C");
    public override string AuthorName => "TelreTec";
    public override string AuthorContact => "https://vendor.example";
    public override string Version => "0.1.0";
}
