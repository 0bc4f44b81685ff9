/*
 * Rewrites archive XML into a canonical string so that two archives can be compared. Normalize
 * removes comments, chunks named "Attributes", NickName items on object and parameter chunks, and
 * script presentation items. It then sorts the children of every items and chunks element and
 * resets each count attribute to match. Legacy only removes comments and Attributes chunks and
 * does no sorting. ObjectArchive builds a one-object archive from a copy of a container chunk and
 * the baseline's root items.
 */
using System.Xml.Linq;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class SignatureSerialization
{
    /// <summary>
    /// These names are removed only from items blocks that also hold an item named CodeInput.
    /// </summary>
    private static readonly HashSet<string> ScriptPresentation = new(StringComparer.Ordinal)
    { "EditorLocation", "EditorSize", "IconOverride", "HideInput", "HideOutput" };

    public static string Normalize(string xml)
    {
        var document = XDocument.Parse(xml);
        // ToArray takes a snapshot before nodes are removed, so the tree is not changed while it
        // is still being enumerated.
        foreach (var comment in document.DescendantNodes().OfType<XComment>().ToArray()) comment.Remove();
        foreach (var attributes in document.Descendants("chunk").Where(e => (string?)e.Attribute("name") == "Attributes").ToArray())
            attributes.Remove();
        foreach (var items in document.Descendants("items").ToArray())
        {
            string? owner = (string?)items.Parent?.Attribute("name");
            bool objectOrParameter = owner is "Object" or "Container" or "InputParam" or "OutputParam"
                or "param_input" or "param_output";
            bool scripted = items.Elements("item").Any(e => (string?)e.Attribute("name") == "CodeInput");
            // Because && binds tighter than ||, this reads as (objectOrParameter and NickName) or
            // (scripted and a presentation name). A missing name attribute maps to "", which is
            // not in the set.
            foreach (var item in items.Elements("item").Where(e => objectOrParameter
                && (string?)e.Attribute("name") == "NickName" || scripted
                && ScriptPresentation.Contains((string?)e.Attribute("name") ?? "")).ToArray())
                item.Remove();
        }
        foreach (var element in document.Descendants().Where(e => e.Name.LocalName is "items" or "chunks").ToArray())
        {
            // Ordinal string order puts index "10" before "2". An element with no name attribute
            // sorts first, because the ordinal comparer ranks null lowest.
            var children = element.Elements().OrderBy(e => (string?)e.Attribute("name"), StringComparer.Ordinal)
                .ThenBy(e => (string?)e.Attribute("index"), StringComparer.Ordinal).ToArray();
            element.ReplaceNodes(children);
            // The count is rewritten because the removals above may have left fewer children than
            // the original attribute said.
            element.SetAttributeValue("count", children.Length);
        }
        return document.ToString(SaveOptions.DisableFormatting);
    }

    public static string ObjectArchive(XDocument baseline, XElement container)
    {
        // Works on a copy, so the caller's tree is left unchanged. The copy is renamed Object and
        // loses its index.
        var chunk = new XElement(container); chunk.SetAttributeValue("name", "Object"); chunk.Attribute("index")?.Remove();
        // The baseline root must have an items child, and the new archive holds exactly one chunk.
        return new XDocument(new XElement("Archive", new XAttribute("name", "Root"),
            new XElement(baseline.Root!.Element("items")!), new XElement("chunks", new XAttribute("count", 1), chunk))).ToString(SaveOptions.DisableFormatting);
    }

    public static string Legacy(string xml)
    {
        var document = XDocument.Parse(xml);
        foreach (var comment in document.DescendantNodes().OfType<XComment>().ToArray()) comment.Remove();
        foreach (var attributes in document.Descendants("chunk").Where(e => (string?)e.Attribute("name") == "Attributes").ToArray())
            attributes.Remove();
        return document.ToString(SaveOptions.DisableFormatting);
    }
}
