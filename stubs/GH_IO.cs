// Stand-in for the host's archive format (GH_IO): chunks of named items written to and read
// from XML. Not the host's own format; it keeps what the plug-in writes and reads back.
using System.Globalization;
using System.Xml.Linq;

namespace GH_IO.Serialization;

public interface GH_ISerializable
{
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
}

public interface GH_IWriter
{
    void SetString(string name, string value);
    void SetString(string name, int index, string value);
    void SetInt32(string name, int value);
    void SetBoolean(string name, bool value);
    void SetDouble(string name, double value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
    GH_IWriter CreateChunk(string name);
    GH_IWriter CreateChunk(string name, int index);
}

public interface GH_IReader
{
    bool ItemExists(string name);
    bool ItemExists(string name, int index);
    string GetString(string name);
    string GetString(string name, int index);
    int GetInt32(string name);
    bool GetBoolean(string name);
    double GetDouble(string name);
    Guid GetGuid(string name);
    Guid GetGuid(string name, int index);
    bool TryGetString(string name, ref string value);
    bool TryGetBoolean(string name, ref bool value);
    GH_IReader FindChunk(string name);
    GH_IReader FindChunk(string name, int index);
    IEnumerable<GH_IReader> Chunks { get; }
    string ArchiveName { get; }
}

/// <summary>A named chunk of items and child chunks; it is both the writer and the reader.</summary>
public sealed class GH_Chunk : GH_IWriter, GH_IReader
{
    private sealed record Item(string Name, int Index, string Type, string Value);
    private readonly List<Item> _items = new();
    private readonly List<GH_Chunk> _chunks = new();
    private readonly int _index;

    public GH_Chunk(string name, int index = -1) { ArchiveName = name; _index = index; }
    public string ArchiveName { get; }
    public IEnumerable<GH_IReader> Chunks => _chunks;

    private void Set(string name, int index, string type, string value)
    {
        _items.RemoveAll(item => item.Name == name && item.Index == index);
        _items.Add(new Item(name, index, type, value));
    }
    public void SetString(string name, string value) => Set(name, -1, "gh_string", value ?? "");
    public void SetString(string name, int index, string value) => Set(name, index, "gh_string", value ?? "");
    public void SetInt32(string name, int value) => Set(name, -1, "gh_int32", value.ToString(CultureInfo.InvariantCulture));
    public void SetBoolean(string name, bool value) => Set(name, -1, "gh_bool", value ? "true" : "false");
    public void SetDouble(string name, double value) => Set(name, -1, "gh_double", value.ToString("R", CultureInfo.InvariantCulture));
    public void SetGuid(string name, Guid value) => Set(name, -1, "gh_guid", value.ToString());
    public void SetGuid(string name, int index, Guid value) => Set(name, index, "gh_guid", value.ToString());
    public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
    public GH_IWriter CreateChunk(string name, int index)
    {
        var chunk = new GH_Chunk(name, index);
        _chunks.Add(chunk);
        return chunk;
    }

    private string Value(string name, int index = -1) =>
        _items.FirstOrDefault(item => item.Name == name && item.Index == index)?.Value
        ?? throw new KeyNotFoundException($"Item '{name}' is missing from chunk '{ArchiveName}'.");
    public bool ItemExists(string name) => ItemExists(name, -1);
    public bool ItemExists(string name, int index) => _items.Any(item => item.Name == name && item.Index == index);
    public string GetString(string name) => Value(name);
    public string GetString(string name, int index) => Value(name, index);
    public int GetInt32(string name) => int.Parse(Value(name), CultureInfo.InvariantCulture);
    public bool GetBoolean(string name) => Value(name) == "true";
    public double GetDouble(string name) => double.Parse(Value(name), CultureInfo.InvariantCulture);
    public Guid GetGuid(string name) => Guid.Parse(Value(name));
    public Guid GetGuid(string name, int index) => Guid.Parse(Value(name, index));
    public bool TryGetString(string name, ref string value)
    {
        if (!ItemExists(name)) return false;
        value = Value(name);
        return true;
    }
    public bool TryGetBoolean(string name, ref bool value)
    {
        if (!ItemExists(name)) return false;
        value = GetBoolean(name);
        return true;
    }
    public GH_IReader FindChunk(string name) => _chunks.FirstOrDefault(chunk => chunk.ArchiveName == name);
    public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(chunk => chunk.ArchiveName == name && chunk._index == index);

    internal XElement ToXml(string element)
    {
        var xml = new XElement(element, new XAttribute("name", ArchiveName));
        if (_index >= 0) xml.Add(new XAttribute("index", _index));
        xml.Add(new XElement("items", new XAttribute("count", _items.Count), _items.Select(item =>
        {
            var node = new XElement("item", new XAttribute("name", item.Name));
            if (item.Index >= 0) node.Add(new XAttribute("index", item.Index));
            node.Add(new XAttribute("type_name", item.Type), item.Value);
            return node;
        })));
        if (_chunks.Count > 0) xml.Add(new XElement("chunks", new XAttribute("count", _chunks.Count), _chunks.Select(chunk => chunk.ToXml("chunk"))));
        return xml;
    }

    internal static GH_Chunk FromXml(XElement xml)
    {
        var chunk = new GH_Chunk((string)xml.Attribute("name") ?? "", (int?)xml.Attribute("index") ?? -1);
        foreach (var item in xml.Element("items")?.Elements("item") ?? [])
            chunk._items.Add(new Item((string)item.Attribute("name"), (int?)item.Attribute("index") ?? -1, (string)item.Attribute("type_name") ?? "gh_string", item.Value));
        foreach (var child in xml.Element("chunks")?.Elements("chunk") ?? [])
            chunk._chunks.Add(FromXml(child));
        return chunk;
    }
}

/// <summary>An archive: a root chunk whose child chunks hold serialized objects.</summary>
public sealed class GH_Archive
{
    private GH_Chunk _root = NewRoot();

    private static GH_Chunk NewRoot()
    {
        var root = new GH_Chunk("Root");
        root.SetString("ArchiveVersion", "0.2.0002");
        return root;
    }

    public GH_IReader GetRootNode => _root;
    public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(_root.CreateChunk(name));
    public bool ExtractObject(GH_ISerializable obj, string name) => _root.FindChunk(name) is { } chunk && obj.Read(chunk);
    public string Serialize_Xml() => _root.ToXml("Archive").ToString();

    public bool Deserialize_Xml(string xml)
    {
        try { _root = GH_Chunk.FromXml(XDocument.Parse(xml).Root!); return true; }
        catch (System.Xml.XmlException) { return false; }
    }

    /// <summary>
    /// This stub always writes XML text, whatever the extension of the path, unlike GH_IO, which
    /// writes its binary format to .gh files and XML only to .ghx files.
    /// </summary>
    public bool WriteToFile(string path, bool overwrite, bool createBackup)
    {
        if (File.Exists(path))
        {
            if (!overwrite) return false;
            if (createBackup) File.Copy(path, path + "_backup", true);
        }
        File.WriteAllText(path, Serialize_Xml());
        return true;
    }

    /// <summary>
    /// Only XML text is parsed here, so a binary .gh file fails to load, unlike GH_IO, which reads
    /// both the binary and the XML format.
    /// </summary>
    public bool ReadFromFile(string path) => File.Exists(path) && Deserialize_Xml(File.ReadAllText(path));
}
