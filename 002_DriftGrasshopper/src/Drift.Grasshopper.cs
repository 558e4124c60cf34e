using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using CollabCore;

namespace Drift.Grasshopper;

// Tracks the edges a materialized chunk is still waiting on. The chunk is
// settled once every expected edge has been checked off.
internal sealed class ChunkSettlement
{
    private readonly HashSet<Edge> _expectedEdges;
    private readonly HashSet<Edge> _resolvedEdges = new();

    public ChunkSettlement(IEnumerable<Edge> expectedEdges)
    {
        // Copies the input, so duplicate expected edges count once and later changes to the
        // caller's sequence have no effect.
        _expectedEdges = new HashSet<Edge>(expectedEdges);
    }

    /// <summary>
    /// Compares counts only; this is correct because MarkResolved adds only edges that are in the
    /// expected set. An empty expected set is settled at once.
    /// </summary>
    public bool IsSettled => _resolvedEdges.Count == _expectedEdges.Count;
    public int ExpectedCount => _expectedEdges.Count;
    public int ResolvedCount => _resolvedEdges.Count;

    /// <summary>True if this edge was one we were waiting on and hadn't already seen.</summary>
    public bool MarkResolved(Edge edge) => _expectedEdges.Contains(edge) && _resolvedEdges.Add(edge);
}

// An edge parked until the params it still misses are registered on the canvas.
internal sealed record PendingEdge(OperationId ChunkId, Edge Edge, HashSet<ParamId> StillMissing);

/// <summary>
/// Tracks what already exists on an open canvas: which CollabCore
/// objects/params are already materialized (and as what runtime object).
/// </summary>
internal sealed class GhRealizationState
{
    private readonly GH_Document _document;

    private readonly Dictionary<ObjectId, IGH_DocumentObject> _materializedObjects = new();
    private readonly Dictionary<ParamId, ObjectId> _paramOwners = new();
    private readonly Dictionary<ObjectId, HashSet<ParamId>> _objectParams = new();

    internal GhRealizationState(GH_Document document) => _document = document;

    public bool IsObjectMaterialized(ObjectId id) => _materializedObjects.ContainsKey(id);
    public bool IsParamMaterialized(ParamId id) => TryGetParam(id) is not null;

    /// <summary>
    /// The runtime object backing this collab id: for a component/param, the
    /// component/param itself; for a Group/Scribble/Cluster, the whole
    /// object. Null if nothing's materialized under this id.
    /// </summary>
    public IGH_DocumentObject? TryGetObject(ObjectId id)
        => _materializedObjects.TryGetValue(id, out var obj) ? obj : null;

    /// <summary>
    /// Looks up by param id. Re-resolves the owning object in the document
    /// instead of trusting a cached param reference, since an object's
    /// params can be replaced while the object itself stays.
    /// </summary>
    public IGH_Param? TryGetParam(ParamId id)
    {
        if (!_paramOwners.TryGetValue(id, out var ownerId)) return null;
        // Only top-level objects are searched, so a param is found only through the component or
        // standalone param registered as its owner.
        var owner = _document.FindObject(ownerId.Value, topLevelOnly: true);
        if (owner is null) return null;
        return GhReconstruction.EnumerateParams(owner)
            .FirstOrDefault(p => p.InstanceGuid == id.Value);
    }

    internal void RegisterObject(ObjectId id, IGH_DocumentObject obj)
    {
        // Re-registering an id drops the param ids recorded for its previous runtime object first,
        // so stale params can't resolve to the new owner.
        RemoveParams(id);
        _materializedObjects[id] = obj;
        _objectParams[id] = new HashSet<ParamId>();
    }

    internal void RegisterParam(ParamId id, ObjectId owner)
    {
        _paramOwners[id] = owner;
        // RegisterObject must run for the owner first; otherwise the owner's param set doesn't
        // exist and this lookup throws.
        _objectParams[owner].Add(id);
    }

    internal void UnregisterObject(CollabObject obj)
    {
        _materializedObjects.Remove(obj.Id);
        RemoveParams(obj.Id);
    }

    private void RemoveParams(ObjectId owner)
    {
        if (!_objectParams.Remove(owner, out var ids)) return;
        foreach (var id in ids)
            _paramOwners.Remove(id);
    }
}

internal static class GhReconstruction
{
    public static IGH_DocumentObject DeserializeObject(string objectXml)
    {
        if (string.IsNullOrEmpty(objectXml))
            throw new ArgumentException("objectXml is null/empty.", nameof(objectXml));

        var archive = new GH_Archive();
        if (!archive.Deserialize_Xml(objectXml))
            throw new InvalidOperationException("Couldn't parse object XML into a GH_Archive.");

        var chunk = archive.GetRootNode.FindChunk("Object");
        if (chunk is null)
            throw new InvalidOperationException("Archive has no 'Object' chunk.");
        if (!chunk.ItemExists("GUID"))
            throw new InvalidOperationException("Object chunk has no type GUID - was this XML produced by SerializeObject?");

        var guid = chunk.GetGuid("GUID");
        var proxy = Instances.ComponentServer.EmitObjectProxy(guid);
        if (proxy is null)
            throw new InvalidOperationException($"No component/param type registered for GUID {guid}. Is a plugin missing?");

        var instance = proxy.CreateInstance();
        if (instance is null)
            throw new InvalidOperationException($"CreateInstance() for {guid} didn't return an IGH_DocumentObject.");

        // Attributes are created before ExtractObject so the archive's attribute data has a target
        // to load into.
        instance.CreateAttributes();

        // Uses the same "Object" chunk name as SerializeObject; the names must stay in step.
        if (!archive.ExtractObject((GH_ISerializable)instance, "Object"))
            throw new InvalidOperationException("ExtractObject failed to populate the new instance.");

        return instance;
    }

    /// <summary>
    /// A param is its own object; a component holds its params in its
    /// Params collections. Anything else - a Group, a Scribble - has no
    /// params of its own, so this yields nothing.
    /// </summary>
    internal static IEnumerable<IGH_Param> EnumerateParams(IGH_DocumentObject obj)
    {
        if (obj is IGH_Param param)
        {
            yield return param;
        }
        else if (obj is IGH_Component comp)
        {
            foreach (var p in comp.Params.Input) yield return p;
            foreach (var p in comp.Params.Output) yield return p;
        }
    }

    public static string SerializeObject(IGH_DocumentObject obj)
    {
        var archive = new GH_Archive();
        var writer = archive.CreateTopLevelNode("Object");
        // The type GUID is written beside the object's own data so DeserializeObject can pick the
        // registered type before reading the rest.
        writer.SetGuid("GUID", obj.ComponentGuid);
        obj.Write(writer);
        return StripSelectedState(archive.Serialize_Xml());
    }

    // "Selected" is per-participant UI state that doesn't belong in the
    // shared snapshot. Every <item name="Selected"> is removed from each
    // <items> node at any nesting level, and the node's count is adjusted.
    private static string StripSelectedState(string objectXml)
    {
        try
        {
            var doc = XDocument.Parse(objectXml);
            // The list is materialized first because items are removed from the tree inside the
            // loop.
            foreach (var items in doc.Descendants("items").ToList())
            {
                var selected = items.Elements("item")
                    .Where(e => (string?)e.Attribute("name") == "Selected")
                    .ToList();
                if (selected.Count == 0) continue;
                foreach (var item in selected) item.Remove();
                var countAttr = items.Attribute("count");
                // For example, count="5" with one Selected item becomes "4". A missing or
                // non-numeric count is left as it is.
                if (countAttr is not null && int.TryParse(countAttr.Value, out var count))
                    countAttr.Value = (count - selected.Count).ToString();
            }
            return doc.ToString(SaveOptions.DisableFormatting);
        }
        catch
        {
            // If the XML shape ever changes, just keep the original rather
            // than risk breaking the snapshot.
            return objectXml;
        }
    }
}

/// <summary>
/// Maps Grasshopper runtime objects (param, component, group, scribble,
/// cluster) onto CollabCore's GH-agnostic ObjectState/MaterializationPayload
/// types.
/// </summary>
public static class GhSemanticExtractor
{
    private static readonly IReadOnlyDictionary<string, string> EmptyProperties =
        new Dictionary<string, string>();

    public static ObjectKind ClassifyKind(IGH_DocumentObject obj) => obj switch
    {
        GH_Cluster => ObjectKind.Cluster,
        GH_Group => ObjectKind.Group,
        GH_Scribble => ObjectKind.Scribble,
        IGH_Component => ObjectKind.Component,
        IGH_Param => ObjectKind.Param,
        _ => ObjectKind.Annotation,
    };

    public static CollabObject ToCollabObject(IGH_DocumentObject obj)
    {
        var kind = ClassifyKind(obj);
        ObjectState state = kind switch
        {
            ObjectKind.Component => BuildComponentState((IGH_Component)obj),
            ObjectKind.Param => BuildParamState(obj),
            ObjectKind.Group => BuildGroupState((GH_Group)obj),
            ObjectKind.Scribble => BuildScribbleState((GH_Scribble)obj),
            ObjectKind.Cluster or ObjectKind.Annotation => BuildClusterState(obj),
            _ => throw new InvalidOperationException($"unreachable ObjectKind {kind}"),
        };

        // The XML payload is what DeserializeObject rebuilds the object from; the state alongside
        // it is the neutral description.
        var payload = new MaterializationPayload("GHXML", GhReconstruction.SerializeObject(obj));
        return new CollabObject(new ObjectId(obj.InstanceGuid), kind, state, payload);
    }

    private static ComponentState BuildComponentState(IGH_Component comp)
    {
        var slots = new List<ParamSlot>();
        // Input and output indexes each start at zero, so a slot is identified by its side plus
        // its index.
        int i = 0;
        foreach (var p in comp.Params.Input)
            slots.Add(new ParamSlot(new ParamId(p.InstanceGuid), ParamSide.Input, i++));
        i = 0;
        foreach (var p in comp.Params.Output)
            slots.Add(new ParamSlot(new ParamId(p.InstanceGuid), ParamSide.Output, i++));

        return new ComponentState(
            comp.ComponentGuid.ToString(),
            comp.NickName,
            ToPoint2D(comp.Attributes),
            slots,
            EmptyProperties);
    }

    /// <summary>
    /// A param is already its own GH object, so its ParamState is just its own
    /// attributes and whatever value it's settable with (a Number Slider's
    /// CurrentValue, a Boolean Toggle's Value, a Text Panel's UserText) - null
    /// for anything else.
    /// </summary>
    private static ParamState BuildParamState(IGH_DocumentObject obj)
    {
        // Only these three types carry a value; the checks are by exact known type, and every
        // other param gets null.
        ParamValue? value = obj switch
        {
            GH_NumberSlider s => new NumberValue(s.CurrentValue),
            GH_BooleanToggle t => new BooleanValue(t.Value),
            GH_Panel p => new TextValue(p.UserText),
            _ => null,
        };
        return new ParamState(obj.ComponentGuid.ToString(), obj.NickName, ToPoint2D(obj.Attributes), value);
    }

    private static GroupState BuildGroupState(GH_Group group)
    {
        var members = group.ObjectIDs.Select(g => new ObjectId(g)).ToList();
        // A translucent colour keeps its alpha as #AARRGGBB, which ColorTranslator.FromHtml reads back.
        return new GroupState(group.NickName, members, group.Colour.A == 255
            ? System.Drawing.ColorTranslator.ToHtml(group.Colour)
            : $"#{group.Colour.ToArgb():X8}");
    }

    private static ScribbleState BuildScribbleState(GH_Scribble scribble)
    {
        return new ScribbleState(scribble.Text, ToRect2D(scribble.Attributes));
    }

    private static ClusterState BuildClusterState(IGH_DocumentObject cluster)
    {
        return new ClusterState(
            cluster.NickName,
            ToPoint2D(cluster.Attributes),
            cluster is IGH_Component c
                ? c.Params.Input.Select((p, i) => new ParamSlot(new ParamId(p.InstanceGuid), ParamSide.Input, i)).Concat(
                  c.Params.Output.Select((p, i) => new ParamSlot(new ParamId(p.InstanceGuid), ParamSide.Output, i))).ToList()
                : null);
    }

    private static Point2D ToPoint2D(IGH_Attributes? attr)
    {
        // Missing attributes give the origin rather than failing.
        if (attr is null) return new Point2D(0, 0);
        return new Point2D(attr.Pivot.X, attr.Pivot.Y);
    }

    private static Rect2D ToRect2D(IGH_Attributes? attr)
    {
        if (attr is null) return new Rect2D(0, 0, 0, 0);
        return new Rect2D(attr.Bounds.X, attr.Bounds.Y, attr.Bounds.Width, attr.Bounds.Height);
    }

    /// <summary>
    /// Reads every downstream param's `Sources` list and reports each as an
    /// edge from source param to target param. A source is classified by its
    /// top-level owner on the canvas (or by itself if it has none), and only
    /// reported when that owner is a component, param or cluster.
    /// </summary>
    public static List<Edge> ExtractEdges(IReadOnlyList<IGH_DocumentObject> objects)
    {
        var edges = new List<Edge>();
        foreach (var obj in objects)
        {
            var kind = ClassifyKind(obj);
            // Groups and scribbles have no params of their own, so they are skipped as targets.
            if (kind is not (ObjectKind.Component or ObjectKind.Param or ObjectKind.Cluster))
                continue;

            foreach (var param in GhReconstruction.EnumerateParams(obj))
            {
                for (int sourceIndex = 0; sourceIndex < param.SourceCount; sourceIndex++)
                {
                    var source = param.Sources[sourceIndex];
                    // Uses the source's top-level canvas object, so a param owned by a component
                    // is classified as a Component rather than as a Param.
                    var sourceOwner = source.Attributes?.GetTopLevel?.DocObject ?? source;
                    var effective = ClassifyKind(sourceOwner);
                    if (effective is not (ObjectKind.Component or ObjectKind.Param or ObjectKind.Cluster))
                        continue;
                    // The source index is the position in the target's Sources list, so two wires
                    // into one input stay distinct and keep their order.
                    edges.Add(new Edge(
                        new ParamId(source.InstanceGuid),
                        new ParamId(param.InstanceGuid),
                        sourceIndex));
                }
            }
        }
        return edges;
    }

    /// <summary>
    /// Extracts every object in <paramref name="objects"/>, and every edge
    /// via ExtractEdges.
    ///
    /// Also scrubs any Group's reported MemberIds down to the ones in this
    /// same list, since a group's ObjectIDs can still list members that are
    /// no longer among these objects. Returns how many stale member ids
    /// were removed.
    /// </summary>
    public static (IReadOnlyList<CollabObject> Objects, IReadOnlyList<Edge> Edges, int StaleMemberIdsRemoved) Extract(
        IReadOnlyList<IGH_DocumentObject> objects)
    {
        // Known ids come only from this list, so a member on the canvas but outside the list still
        // counts as stale.
        var collabObjects = objects.Select(ToCollabObject).ToList();
        var knownIds = new HashSet<ObjectId>(collabObjects.Select(o => o.Id));

        int staleMemberIdsRemoved = 0;
        for (int i = 0; i < collabObjects.Count; i++)
        {
            if (collabObjects[i].State is not GroupState group) continue;

            var liveMembers = group.MemberIds.Where(knownIds.Contains).ToList();
            int delta = group.MemberIds.Count - liveMembers.Count;
            if (delta == 0) continue;

            staleMemberIdsRemoved += delta;
            // Records are replaced using with-expressions; only groups that actually lost members
            // are rebuilt.
            collabObjects[i] = collabObjects[i] with
            {
                State = group with { MemberIds = liveMembers },
            };
        }

        // Edges are taken from the same list of objects as the records, but a source outside the
        // list is still reported.
        var edges = ExtractEdges(objects);
        return (collabObjects, edges, staleMemberIdsRemoved);
    }

    public static (IReadOnlyList<CollabObject> Objects, IReadOnlyList<Edge> Edges, int StaleMemberIdsRemoved) ExtractAll(
        GH_Document doc)
    {
        // Takes every object in the document, so no group member is removed as stale unless it is
        // no longer on the canvas.
        var all = doc.Objects.Cast<IGH_DocumentObject>().ToList();
        return Extract(all);
    }
}

public sealed class MaterializationException : Exception
{
    public MaterializationException(string message) : base(message) { }
}
