/*
 * Base class for AltaVex components that sets every input and output nickname to its full name
 * whenever the component is read from a file or added to a document, then asks the attributes to
 * recompute their layout.
 */
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System.Linq; namespace Telretec.AltaVex.Grasshopper.Plugin;

/// <summary>Stable AltaVex component base with distinct input/output ports.</summary>
public abstract class NexoComponent : GH_Component
{
    protected NexoComponent(string name, string nickname, string description, string category, string subcategory)
        : base(name, nickname, description, category, subcategory)
    {
    }

    private void UseFullPortNames()
    {
        foreach (var param in Params.Input.Concat(Params.Output))
            param.NickName = param.Name;
        Attributes?.ExpireLayout();
    }

    public override bool Read(GH_IReader reader)
    {
        var result = base.Read(reader);
        // Only after a successful read, so nicknames stored in the file are overwritten.
        if (result) UseFullPortNames();
        return result;
    }

    public override void AddedToDocument(GH_Document document)
    {
        UseFullPortNames();
        base.AddedToDocument(document);
    }
}
