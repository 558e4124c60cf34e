// Stand-in for the host's GH_IO archive library (Grasshopper's serialization layer). It holds only
// what the project's files and the stand-in's own objects call, written from those callers.
using System.Globalization;
using System.Xml.Linq;
using GH_IO.Serialization;

namespace GH_IO
{
    /// <summary>An object that writes itself into an archive chunk and reads itself back.</summary>
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);

        bool Read(GH_IReader reader);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        GH_IWriter CreateChunk(string name);

        GH_IWriter CreateChunk(string name, int index);

        void SetGuid(string name, Guid value);

        void SetGuid(string name, int index, Guid value);

        void SetString(string name, string value);

        void SetBoolean(string name, bool value);

        void SetInt32(string name, int value);

        void SetDecimal(string name, decimal value);

        void SetDrawingPointF(string name, System.Drawing.PointF value);

        void SetDrawingRectangleF(string name, System.Drawing.RectangleF value);

        void SetDrawingColor(string name, System.Drawing.Color value);
    }

    public interface GH_IReader
    {
        GH_IReader? FindChunk(string name);

        GH_IReader? FindChunk(string name, int index);

        bool ItemExists(string name);

        bool ItemExists(string name, int index);

        Guid GetGuid(string name);

        Guid GetGuid(string name, int index);

        string GetString(string name);

        bool GetBoolean(string name);

        int GetInt32(string name);

        decimal GetDecimal(string name);

        System.Drawing.PointF GetDrawingPointF(string name);

        System.Drawing.RectangleF GetDrawingRectangleF(string name);

        System.Drawing.Color GetDrawingColor(string name);
    }

    /// <summary>
    /// A named node of an archive: typed items and nested chunks. In XML a chunk is a
    /// <c>chunk</c> element (<c>name</c>, and <c>index</c> where a name repeats) holding an
    /// <c>items</c> element and, when it has any, a <c>chunks</c> element.
    /// </summary>
    public sealed class GH_Chunk : GH_IWriter, GH_IReader
    {
        private readonly List<Item> _items = new();
        private readonly List<GH_Chunk> _chunks = new();

        internal GH_Chunk(string name, int? index)
        {
            Name = name;
            Index = index;
        }

        public string Name { get; }

        public int? Index { get; }

        private sealed record Item(string Name, int? Index, string TypeName, int TypeCode, string Value);

        public GH_IWriter CreateChunk(string name) => AddChunk(new GH_Chunk(name, null));

        public GH_IWriter CreateChunk(string name, int index) => AddChunk(new GH_Chunk(name, index));

        private GH_Chunk AddChunk(GH_Chunk chunk)
        {
            _chunks.Add(chunk);
            return chunk;
        }

        public GH_IReader? FindChunk(string name) => _chunks.FirstOrDefault(c => c.Name == name);

        public GH_IReader? FindChunk(string name, int index) =>
            _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

        public bool ItemExists(string name) => Find(name, null) is not null;

        public bool ItemExists(string name, int index) => Find(name, index) is not null;

        public void SetGuid(string name, Guid value) => Set(name, null, "gh_guid", 9, value.ToString());

        public void SetGuid(string name, int index, Guid value) => Set(name, index, "gh_guid", 9, value.ToString());

        public void SetString(string name, string value) => Set(name, null, "gh_string", 10, value);

        public void SetBoolean(string name, bool value) => Set(name, null, "gh_bool", 1, value ? "true" : "false");

        public void SetInt32(string name, int value) => Set(name, null, "gh_int32", 3, Text(value));

        public void SetDecimal(string name, decimal value) => Set(name, null, "gh_decimal", 7, Text(value));

        public void SetDrawingPointF(string name, System.Drawing.PointF value) =>
            Set(name, null, "gh_drawing_pointf", 31, $"{Text(value.X)},{Text(value.Y)}");

        public void SetDrawingRectangleF(string name, System.Drawing.RectangleF value) =>
            Set(name, null, "gh_drawing_rectanglef", 35,
                $"{Text(value.X)},{Text(value.Y)},{Text(value.Width)},{Text(value.Height)}");

        public void SetDrawingColor(string name, System.Drawing.Color value) =>
            Set(name, null, "gh_drawing_color", 36, Text(value.ToArgb()));

        public Guid GetGuid(string name) => Guid.Parse(Get(name, null));

        public Guid GetGuid(string name, int index) => Guid.Parse(Get(name, index));

        public string GetString(string name) => Get(name, null);

        public bool GetBoolean(string name) => bool.Parse(Get(name, null));

        public int GetInt32(string name) => int.Parse(Get(name, null), CultureInfo.InvariantCulture);

        public decimal GetDecimal(string name) => decimal.Parse(Get(name, null), CultureInfo.InvariantCulture);

        public System.Drawing.PointF GetDrawingPointF(string name)
        {
            var v = Floats(name);
            return new System.Drawing.PointF(v[0], v[1]);
        }

        public System.Drawing.RectangleF GetDrawingRectangleF(string name)
        {
            var v = Floats(name);
            return new System.Drawing.RectangleF(v[0], v[1], v[2], v[3]);
        }

        public System.Drawing.Color GetDrawingColor(string name) => System.Drawing.Color.FromArgb(GetInt32(name));

        private float[] Floats(string name) =>
            Get(name, null).Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        private static string Text(IFormattable value) => value.ToString(null, CultureInfo.InvariantCulture);

        private Item? Find(string name, int? index) => _items.FirstOrDefault(i => i.Name == name && i.Index == index);

        private string Get(string name, int? index) =>
            Find(name, index)?.Value ?? throw new KeyNotFoundException($"Chunk '{Name}' has no item '{name}'.");

        private void Set(string name, int? index, string typeName, int typeCode, string value)
        {
            _items.RemoveAll(i => i.Name == name && i.Index == index);
            _items.Add(new Item(name, index, typeName, typeCode, value));
        }

        /// <summary>Items are written in ordinal order of name, so the XML of equal content is equal.</summary>
        internal XElement ToXml(string elementName)
        {
            var element = new XElement(elementName, new XAttribute("name", Name));
            if (Index is { } index) element.Add(new XAttribute("index", index));
            element.Add(new XElement("items", new XAttribute("count", _items.Count),
                _items.OrderBy(i => i.Name, StringComparer.Ordinal).ThenBy(i => i.Index).Select(i =>
                {
                    var item = new XElement("item", new XAttribute("name", i.Name));
                    if (i.Index is { } itemIndex) item.Add(new XAttribute("index", itemIndex));
                    item.Add(new XAttribute("type_name", i.TypeName), new XAttribute("type_code", i.TypeCode), i.Value);
                    return item;
                })));
            if (_chunks.Count > 0)
                element.Add(new XElement("chunks", new XAttribute("count", _chunks.Count), _chunks.Select(c => c.ToXml("chunk"))));
            return element;
        }

        internal static GH_Chunk FromXml(XElement element)
        {
            var chunk = new GH_Chunk((string?)element.Attribute("name") ?? "", (int?)element.Attribute("index"));
            foreach (var item in element.Elements("items").Elements("item"))
            {
                chunk._items.Add(new Item((string?)item.Attribute("name") ?? "", (int?)item.Attribute("index"),
                    (string?)item.Attribute("type_name") ?? "", (int?)item.Attribute("type_code") ?? 0, item.Value));
            }
            foreach (var child in element.Elements("chunks").Elements("chunk"))
                chunk._chunks.Add(FromXml(child));
            return chunk;
        }
    }

    /// <summary>An archive: a root chunk that serializes to and from XML.</summary>
    public sealed class GH_Archive
    {
        private GH_Chunk _root = new("Root", null);

        public GH_IReader GetRootNode => _root;

        public GH_IWriter CreateTopLevelNode(string name) => _root.CreateChunk(name);

        public string Serialize_Xml() => _root.ToXml("Archive").ToString();

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                _root = GH_Chunk.FromXml(XDocument.Parse(xml).Root!);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        /// <summary>Reads the top-level chunk of that name into <paramref name="obj"/>.</summary>
        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = _root.FindChunk(name);
            return chunk is not null && obj.Read(chunk);
        }
    }
}
