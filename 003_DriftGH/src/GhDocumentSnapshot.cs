using Grasshopper;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DriftGH
{
    // Abstraction over Grasshopper's own save / open / object-level XML
    // mechanisms. Keeps the rest of Drift from caring whether the underlying
    // implementation reads a .ghx file or an in-memory string.
    internal static class GhDocumentSnapshot
    {
        private const string UnresolvedProxySentinel = "00000000-0000-0000-0000-000000000000";

        public static GH_Document LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var io = new GH_DocumentIO();
            io.Open(path);
            return io.Document;
        }

        public static void SaveToFile(GH_Document doc, string path)
        {
            var io = new GH_DocumentIO(doc);
            io.SaveQuiet(path);
        }

        public static GH_Document LoadFromXmlString(string ghxXml)
        {
            if (string.IsNullOrEmpty(ghxXml)) return null;
            // Round-trip through a temp file so GH_DocumentIO.Open() does the
            // loading. Deleted immediately after - only live for the duration
            // of the call.
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ghx");
            // The temp file is named by a fresh GUID, so concurrent calls never share a path.
            try
            {
                File.WriteAllText(tmp, ghxXml);
                return LoadFromFile(tmp);
            }
            finally
            {
                try { File.Delete(tmp); } catch { /* best-effort */ }
            }
        }

        public static string SerializeDocumentToXmlString(GH_Document doc)
        {
            // Save to a temp path and read it back - the inverse of
            // LoadFromXmlString.
            if (doc == null) return null;
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ghx");
            try
            {
                SaveToFile(doc, tmp);
                return File.ReadAllText(tmp);
            }
            finally
            {
                try { File.Delete(tmp); } catch { }
            }
        }

        // Deserialize a single isolated object from its own archive XML
        // (the snippet shape produced by SerializeObject - one 'Object'
        // chunk at the root, no wrapping document). The type is resolved
        // from the GUID marker, a fresh instance is created and populated
        // from the archive.
        // Doesn't call AddObject/ExpireSolution - caller is responsible
        // for that.
        //
        // Returns null for empty XML. Throws if the XML is malformed, has
        // no 'Object' chunk, or the component GUID isn't registered
        // (missing plugin).
        public static IGH_DocumentObject DeserializeObject(string objectXml)
        {
            if (string.IsNullOrEmpty(objectXml)) return null;

            var archive = new GH_Archive();
            if (!archive.Deserialize_Xml(objectXml))
                throw new InvalidOperationException("Couldn't parse object XML into a GH_Archive.");

            var chunk = archive.GetRootNode.FindChunk("Object");
            if (chunk == null)
                throw new InvalidOperationException("Archive has no 'Object' chunk.");
            if (!chunk.ItemExists("GUID"))
                throw new InvalidOperationException("Object chunk has no type GUID - was this XML produced by an old SerializeObject?");

            Guid guid = chunk.GetGuid("GUID");
            IGH_ObjectProxy proxy = Instances.ComponentServer.EmitObjectProxy(guid);
            if (proxy == null)
                throw new InvalidOperationException($"No component/param type registered for GUID {guid}. Is a plugin missing?");

            IGH_DocumentObject obj = proxy.CreateInstance();
            if (obj == null)
                throw new InvalidOperationException($"CreateInstance() for {guid} didn't return an IGH_DocumentObject.");

            // Attributes must exist before ExtractObject, since the archive's Attributes chunk is
            // read into them.
            obj.CreateAttributes();

            if (!archive.ExtractObject(obj, "Object"))
                throw new InvalidOperationException("ExtractObject failed to populate the new instance.");

            return obj;
        }

        // Every IGH_Param a document object exposes: a param itself yields
        // itself; a component yields its inputs and outputs.
        internal static IEnumerable<IGH_Param> EnumerateParams(IGH_DocumentObject obj)
        {
            if (obj is IGH_Param sp) { yield return sp; yield break; }
            if (obj is IGH_Component comp)
            {
                foreach (var p in comp.Params.Input) yield return p;
                foreach (var p in comp.Params.Output) yield return p;
            }
        }

        // Updates an EXISTING object from incoming XML while preserving its
        // GUID, and rewires the recipients of its output params so their
        // sources point at the updated params. Throws if the XML doesn't
        // deserialize.
        public static void ApplyObjectXmlInPlace(GH_Document liveDoc, IGH_DocumentObject target, string objectXml)
        {
            var archive = new GH_Archive();
            if (!archive.Deserialize_Xml(objectXml))
                throw new InvalidOperationException("Couldn't parse object XML into a GH_Archive.");

            // Snapshot wiring BEFORE ExtractObject: the target's output params
            // (or the param itself) and their recipients' sources, pruned to
            // recipients outside the object being updated.
            var targetParams = target is IGH_Component targetComp
                ? targetComp.Params.Output.ToArray()
                : target is IGH_Param
                    ? new[] { (IGH_Param)target }
                    : Array.Empty<IGH_Param>();

            // Compared by InstanceGuid, not reference, so a recipient's old source can still be
            // recognised after ExtractObject, whether it replaced the output params or rewrote
            // them in place.
            var oldOutputs = new HashSet<Guid>(targetParams.Select(p => p.InstanceGuid));
            var ownParams = new HashSet<IGH_Param>(EnumerateParams(target));
            // Recipients are captured before extraction because ExtractObject may rebuild the
            // output params and drop their recipient lists. The target's own params are excluded
            // so internal wiring is left to RelinkProxySources.
            var outputRecipients = targetParams.SelectMany(p => p.Recipients).Distinct()
                .Where(p => !ownParams.Contains(p))
                .Select(p => (Target: p, Sources: p.Sources.ToArray()))
                .ToArray();
            if (!archive.ExtractObject(target, "Object"))
                throw new InvalidOperationException("ExtractObject failed to update the existing instance.");

            // Relink every param the target exposes, not just the top-level
            // target.
            foreach (var p in EnumerateParams(target))
                p.RelinkProxySources(liveDoc);

            var outputs = (target is IGH_Component outputComp
                    ? outputComp.Params.Output.ToArray()
                    : target is IGH_Param
                        ? new[] { (IGH_Param)target }
                        : Array.Empty<IGH_Param>())
                .ToDictionary(p => p.InstanceGuid);
            foreach (var o in outputRecipients)
            {
                // A source that was one of the old outputs is swapped for the output that now
                // carries the same InstanceGuid. If that output no longer exists after the update,
                // the source is dropped. Sources from other objects pass through unchanged.
                var newSources = o.Sources
                    .Where(p => !oldOutputs.Contains(p.InstanceGuid) || outputs.ContainsKey(p.InstanceGuid))
                    .Select(p => oldOutputs.Contains(p.InstanceGuid) ? outputs[p.InstanceGuid] : p)
                    .ToArray();
                // Skip recipients whose source list is already identical by reference and in the
                // same order, so they aren't rewired or expired needlessly.
                if (o.Target.Sources.Count == newSources.Length
                    && o.Target.Sources.Zip(newSources, (a, b) => a == b).All(same => same))
                    continue;
                // Sources are cleared and re-added in their captured order, so the recipient's
                // input order is preserved.
                o.Target.RemoveAllSources();
                foreach (var s in newSources) o.Target.AddSource(s);
                o.Target.ExpireSolution(false);
            }

            target.Attributes?.ExpireLayout();
            target.ExpireSolution(false);
        }

        /// <summary>
        /// Applies only a move: returns true only when the incoming object equals the existing one
        /// in everything except position. It returns false if the XML doesn't deserialize or either
        /// side lacks attributes, and the caller must then fall back to a full update.
        /// </summary>
        internal static bool TryApplyPositionOnly(
            GH_Document liveDoc,
            IGH_DocumentObject existing,
            string incomingObjectXml)
        {
            IGH_DocumentObject incoming;
            try
            {
                incoming = DeserializeObject(incomingObjectXml);
                // Relinking before comparison makes the incoming sources resolve against the live
                // document the same way the existing object's do. Otherwise proxy sources would
                // differ and the comparison would fail.
                foreach (var p in EnumerateParams(incoming))
                    p.RelinkProxySources(liveDoc);
            }
            catch
            {
                return false;
            }
            if (incoming?.Attributes == null || existing?.Attributes == null) return false;

            var existingWithoutPosition = SerializeObjectForComparison(existing, includePosition: false);
            var incomingWithoutPosition = SerializeObjectForComparison(incoming, includePosition: false);
            // The incoming instance is discarded and never added to the document, so its params
            // let go of the live sources they were relinked to and stay no one's recipients.
            foreach (var p in EnumerateParams(incoming))
                p.RemoveAllSources();
            if (existingWithoutPosition != incomingWithoutPosition) return false;

            // Only the pivot is copied.
            existing.Attributes.Pivot = incoming.Attributes.Pivot;
            existing.Attributes.ExpireLayout();
            return true;
        }

        // Adds a net-new object from incoming XML - a fresh instance
        // rather than an if-exists mutation of an existing one, used when a
        // remote object has no local match yet and must be created. Returns
        // the added object, or null if deserialization failed.
        public static IGH_DocumentObject AddNewObjectFromXml(GH_Document liveDoc, string objectXml)
        {
            var obj = DeserializeObject(objectXml);
            if (obj == null) return null;
            // Added before relinking so the object's params can resolve proxy sources against a
            // document that already contains it.
            liveDoc.AddObject(obj, false, int.MaxValue);
            // Every param, component-internal ones included - see
            // ApplyObjectXmlInPlace.
            foreach (var p in EnumerateParams(obj))
                p.RelinkProxySources(liveDoc);
            return obj;
        }

        public static Dictionary<Guid, IGH_DocumentObject> IndexByGuid(GH_Document doc)
        {
            var dict = new Dictionary<Guid, IGH_DocumentObject>();
            if (doc == null) return dict;
            foreach (var o in doc.Objects)
                dict[o.InstanceGuid] = o;
            return dict;
        }

        // Serializes the object and marks the archive root as a lock-state
        // change.
        public static string SerializeLockedChange(IGH_DocumentObject obj)
        {
            var xml = XDocument.Parse(SerializeObject(obj));
            // The marker sits on the archive root, outside the Object chunk, so DeserializeObject
            // and ExtractObject ignore it.
            xml.Root.SetAttributeValue("driftUpdate", "locked-v1");
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        public static bool TryReadLockedChange(string objectXml, Guid expectedGuid, out bool locked)
        {
            locked = false;
            // Cheap substring check avoids parsing XML for the common non-lock message.
            if (objectXml == null || !objectXml.Contains("driftUpdate")) return false;
            var xml = XDocument.Parse(objectXml);
            if ((string)xml.Root?.Attribute("driftUpdate") != "locked-v1") return false;
            var id = ObjectItems(xml)?.Elements("item")
                .FirstOrDefault(i => (string)i.Attribute("name") == "InstanceGuid")?.Value;
            // A lock message naming a different object is treated as an error rather than ignored.
            // A missing or unparsable InstanceGuid throws too.
            if (!Guid.TryParse(id, out var parsed) || parsed != expectedGuid)
                throw new InvalidOperationException("Locked update has a different object identity.");
            locked = ReadLockedState(xml); return true;
        }

        private static XElement ObjectItems(XDocument xml)
        {
            var root = xml.Root;
            var obj = root?.Element("chunks")?.Elements("chunk")
                .FirstOrDefault(c => (string)c.Attribute("name") == "Object");
            return obj?.Element("items");
        }

        private static bool ReadLockedState(XDocument xml)
        {
            var item = ObjectItems(xml)?.Elements("item")
                .FirstOrDefault(i => (string)i.Attribute("name") == "Locked");
            var raw = item?.Value;
            if (raw == null) return false;
            // Absent Locked reads as false; a present but non-boolean value throws.
            if (bool.TryParse(raw, out var value)) return value;
            throw new InvalidOperationException("Object archive contains an invalid Locked value.");
        }

        public static bool ReadLockedState(string objectXml) => ReadLockedState(XDocument.Parse(objectXml));

        // Reads the lock state of every node in the archive whose
        // InstanceGuid is in the owned set. Absent Locked means false.
        public static IReadOnlyDictionary<Guid, bool> ReadOwnedLockedStates(string objectXml, ISet<Guid> owned)
        {
            var result = new Dictionary<Guid, bool>();
            // Walks every items element, nested ones included, so params inside a component are
            // covered. An unparsable or missing Locked reads as false here rather than throwing.
            foreach (var items in XDocument.Parse(objectXml).Descendants("items"))
            {
                var id = items.Elements("item")
                    .FirstOrDefault(i => (string)i.Attribute("name") == "InstanceGuid")?.Value;
                if (Guid.TryParse(id, out var parsed) && owned.Contains(parsed))
                {
                    var raw = items.Elements("item").FirstOrDefault(i => (string)i.Attribute("name") == "Locked")?.Value;
                    result[parsed] = bool.TryParse(raw, out var v) && v;
                }
            }
            return result;
        }

        public static string WithLockedState(string objectXml, IReadOnlyDictionary<Guid, bool> states)
        {
            var xml = XDocument.Parse(objectXml);
            foreach (var items in xml.Descendants("items"))
            {
                var id = items.Elements("item")
                    .FirstOrDefault(i => (string)i.Attribute("name") == "InstanceGuid")?.Value;
                if (Guid.TryParse(id, out var parsed) && states.TryGetValue(parsed, out var locked))
                {
                    var existing = items.Elements("item").FirstOrDefault(i => (string)i.Attribute("name") == "Locked");
                    // Locked true sets or inserts the item. Locked false removes it entirely,
                    // matching the rule that absent means false.
                    if (locked) { if (existing != null) existing.Value = "true"; else {
                        var item = new XElement("item", new XAttribute("name", "Locked"), new XAttribute("type_name", "gh_bool"),
                            new XAttribute("type_code", "1"), "true");
                        // Inserted before the first item whose name sorts after "Locked" in
                        // ordinal order, keeping the list in alphabetical order.
                        var nextAlphabetical = items.Elements("item").FirstOrDefault(i => string.CompareOrdinal((string)i.Attribute("name"), "Locked") > 0);
                        if (nextAlphabetical != null) nextAlphabetical.AddBeforeSelf(item); else items.Add(item);
                    } }
                    else existing?.Remove();
                    // count is recomputed from the children so it matches after an insert or
                    // removal.
                    items.SetAttributeValue("count", items.Elements("item").Count());
                }
            }
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        // Serializes a single isolated object as an archive with one
        // top-level 'Object' node, with a GUID marker so DeserializeObject
        // can resolve the type and create a fresh instance.
        public static string SerializeObject(IGH_DocumentObject obj)
        {
            var archive = new GH_Archive();
            var node = archive.CreateTopLevelNode("Object");
            // The type GUID is what DeserializeObject uses to pick the proxy. Without it,
            // DeserializeObject rejects the XML.
            node.SetGuid("GUID", obj.ComponentGuid);
            obj.Write(node);
            // Strip "Selected" everywhere - the archive is also the content
            // fingerprint, so keeping it would let a mere selection change
            // alter the fingerprint and trigger resyncs.
            return StripSelectedState(archive.Serialize_Xml());
        }

        // Removes every <item name="Selected"> child from every <items>
        // element of an object archive, and lowers the matching "count"
        // attribute so the XML stays self-consistent.
        private static string StripSelectedState(string objectXml)
        {
            try
            {
                var xml = XDocument.Parse(objectXml);
                foreach (var items in xml.Descendants("items").ToList())
                {
                    var selectedItems = items.Elements("item")
                        .Where(e => (string)e.Attribute("name") == "Selected")
                        .ToList();
                    if (selectedItems.Count == 0) continue;

                    foreach (var e in selectedItems) e.Remove();

                    var countAttr = items.Attribute("count");
                    // count is lowered only when it parses as an integer; otherwise it is left as
                    // is. For example, count 7 with one Selected item removed becomes 6.
                    if (countAttr != null && int.TryParse(countAttr.Value, out var count))
                        countAttr.Value = (count - selectedItems.Count).ToString();
                }
                return xml.ToString(SaveOptions.DisableFormatting);
            }
            catch
            {
                // Fall back to the unstripped XML (rather than returning
                // null/empty) - a single object's serialization must never
                // come back empty because of this cleanup.
                return objectXml;
            }
        }

        // Content-stable form of SerializeObject() for comparing two objects by
        // content. The Attributes chunks are removed; when includePosition is
        // set, each one's Pivot (or Bounds) item is appended to the root in a
        // stable order. Sources named "Unresolved Proxy" have their GUIDs
        // replaced by a fixed sentinel so peers that resolved differently
        // still compare equal.
        public static string SerializeObjectForComparison(IGH_DocumentObject obj, bool includePosition = true)
        {
            return SerializeObjectForComparisonImpl(obj, includePosition);
        }

        private static string SerializeObjectForComparisonImpl(IGH_DocumentObject obj, bool includePosition = true)
        {
            string xml = SerializeObject(obj);
            try
            {
                var doc = XDocument.Parse(xml);
                var attrChunks = doc.Descendants("chunk")
                    .Where(e => (string)e.Attribute("name") == "Attributes")
                    .ToList();
                var pivots = attrChunks
                    .Select(c =>
                    {
                        // Pivot is preferred; Bounds stands in only when an Attributes chunk has
                        // no Pivot item.
                        var pivot = c.Elements("items").Elements("item").FirstOrDefault(i => (string)i.Attribute("name") == "Pivot")
                                    ?? c.Elements("items").Elements("item").FirstOrDefault(i => (string)i.Attribute("name") == "Bounds");
                        if (pivot == null) return default;
                        // The owner is the chunk that holds the Attributes chunk (Attributes is
                        // inside a "chunks" element). Its InstanceGuid is the sort key. Without
                        // one, "name|index" is used so the order stays deterministic.
                        var owner = c.Parent?.Parent;
                        var id = owner?.Element("items")?.Elements("item")
                            .FirstOrDefault(i => (string)i.Attribute("name") == "InstanceGuid")?.Value
                            ?? $"{owner?.Attribute("name")}|{owner?.Attribute("index")}";
                        return (Key: id, Value: new XElement(pivot));
                    })
                    .Where(p => p.Value != null).OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
                attrChunks.ForEach(e => e.Remove());
                // With includePosition false, every trace of position is gone, and only content is
                // compared.
                if (includePosition && doc.Root != null)
                    foreach (var p in pivots) doc.Root.Add(p.Value);
                var normalized = doc.ToString(SaveOptions.DisableFormatting);
                // This is a plain text replace on the whole string, so every occurrence of an
                // unresolved source's GUID becomes the sentinel, not only the one in the source
                // item.
                foreach (var param in EnumerateParams(obj))
                {
                    foreach (var source in param.Sources)
                    {
                        // Any source whose Name is exactly "Unresolved Proxy" is normalised.
                        if (source.Name == "Unresolved Proxy")
                            normalized = normalized.Replace(
                                source.InstanceGuid.ToString(),
                                UnresolvedProxySentinel);
                    }
                }
                return normalized;
            }
            catch
            {
                // If normalising fails, the raw serialization is returned, which still includes
                // Attributes and Selected-free content, so comparisons fail safe toward
                // "different".
                return xml;
            }
        }
    }
}
