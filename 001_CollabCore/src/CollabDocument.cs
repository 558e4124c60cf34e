using System.Collections.Generic;

namespace CollabCore;

/// <summary>
/// The canonical document — server-owned secondary state (architecture spec 1.1, 5.2). The only
/// mutable state in the system. Never mutated directly; changed exclusively by the reducer in
/// response to sequenced operations.
///
/// Two tables are maintained as primary/derived (architecture spec 1.4):
///   * <see cref="Objects"/> — identity -> object, the lookup table the reducer and UI selection
///     layers address (coordination mode 2 operation targeting: stable object identity).
///   * an internal <c>ParamId -> owning ObjectId</c> index — built from each object's
///     <see cref="CollabObject.OwnedParams"/> (objects are the source of truth for param
///     ownership). Used to reject reducer operations that would create two objects claiming the
///     same param, and to answer "who owns this param?" cheaply.
///
/// Neither table is persisted; both are reconstructible from the object set.
/// </summary>
public sealed class CollabDocument
{
    /// <summary>
    /// Objects are the primary table; _paramOwner is derived from their OwnedParams and must be
    /// updated in the same call whenever an object is put or removed.
    /// </summary>
    private readonly Dictionary<ObjectId, CollabObject> _objects = new();
    /// <summary>
    /// A set, so adding an edge that is already present changes nothing and AddEdge returns false.
    /// </summary>
    private readonly HashSet<Edge> _connections = new();
    /// <summary>
    /// Each param maps to exactly one owner. A second object claiming the same param would silently
    /// overwrite the entry, so callers check for collisions first.
    /// </summary>
    private readonly Dictionary<ParamId, ObjectId> _paramOwner = new();

    /// <summary>All objects, keyed by immutable identity.</summary>
    public IReadOnlyDictionary<ObjectId, CollabObject> Objects => _objects;

    /// <summary>All connections (typed edges of a valid transformer — spec 1.5).</summary>
    public IReadOnlySet<Edge> Connections => _connections;

    /// <summary>Whether an object identity exists.</summary>
    public bool ContainsObject(ObjectId id) => _objects.ContainsKey(id);

    /// <summary>Whether a param is owned by some object.</summary>
    public bool ContainsParam(ParamId id) => _paramOwner.ContainsKey(id);

    /// <summary>
    /// The object owning the given param, or null if the param is not owned by any object.
    /// </summary>
    public ObjectId? OwnerOf(ParamId id) =>
        _paramOwner.TryGetValue(id, out var owner) ? owner : null;

    internal void PutObject(CollabObject obj)
    {
        // If this identity already exists, release its previously owned params from the index
        // first. The reducer-level "one param, one owner" check runs before PutObject is ever
        // called (spec 1.4 / 5.4/5.5); this only keeps the index consistent end to end.
        if (_objects.TryGetValue(obj.Id, out var existing))
        {
            // Releasing the old params before indexing the new ones matters. Params dropped by the
            // new state would otherwise stay mapped to this id, and ContainsParam would keep
            // accepting edges to them.
            foreach (var p in existing.OwnedParams)
            {
                _paramOwner.Remove(p);
            }
        }

        // The indexer overwrites an existing entry rather than throwing, so this method serves as
        // both insert and replace.
        _objects[obj.Id] = obj;
        foreach (var p in obj.OwnedParams)
        {
            _paramOwner[p] = obj.Id;
        }
    }

    internal CollabObject? RemoveObject(ObjectId id)
    {
        // Returns null for an unknown id without touching the index. Callers use the null to skip
        // cascades.
        if (!_objects.Remove(id, out var obj))
        {
            return null;
        }

        // The removed object's params leave the index, but edges that touch them are not removed
        // here; the caller has to cascade those.
        foreach (var p in obj.OwnedParams)
        {
            _paramOwner.Remove(p);
        }

        return obj;
    }

    internal bool AddEdge(Edge edge) => _connections.Add(edge);

    internal bool RemoveEdge(Edge edge) => _connections.Remove(edge);
}
