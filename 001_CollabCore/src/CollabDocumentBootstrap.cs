using System;
using System.Collections.Generic;
using System.Linq;

namespace CollabCore;

/// <summary>
/// Thrown when a bootstrap hydration candidate fails a structural validity check in
/// <see cref="CollabDocumentBootstrap.Build"/> and must not be used (spec 4.8: reject corrupt or
/// structurally invalid hydrated snapshots).
/// </summary>
public sealed class CollabInitializationException : Exception
{
    public CollabInitializationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Bootstrap/initialization path (architecture spec 4.3): the single place a
/// <see cref="CollabDocument"/> is allowed to be built directly from an object/edge set, outside
/// the reducer's normal Validate-then-mutate path.
///
/// This models the cold-start seeding pass that spec 5.8 requires before any non-bootstrap
/// document mutation: it indexes a hydrated object set, which is how a session comes up against
/// a durably materialized project rather than starting from an empty document.
/// </summary>
public static class CollabDocumentBootstrap
{
    /// <summary>
    /// Build a canonical document from a hydrated object/edge set, validating structural
    /// integrity first (spec 4.8). Throws <see cref="CollabInitializationException"/> if an
    /// object id repeats, a param is owned by two objects, an edge references a param no object
    /// owns, a group references an object id not in the set, or a target param's incoming
    /// <c>TargetSourceIndex</c> values are not a contiguous range starting at 0.
    ///
    /// Direct document construction outside the reducer's normal validation path (spec 5.8) is
    /// only allowed here, and only in the cold-start/seeding direction.
    /// </summary>
    public static CollabDocument Build(
        IReadOnlyList<CollabObject> objects,
        IReadOnlyList<Edge> edges)
    {
        // Both lists are required. Empty lists are valid and yield an empty document.
        ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(edges);

        // 1. Object ids must be unique.
        var ids = new HashSet<ObjectId>();
        // This index only exists while validating. The returned document rebuilds its own index
        // through PutObject.
        var paramOwner = new Dictionary<ParamId, ObjectId>();
        foreach (var obj in objects)
        {
            if (!ids.Add(obj.Id))
            {
                throw new CollabInitializationException($"duplicate ObjectId {obj.Id} in bootstrap set");
            }

            // Ownership is checked across objects, and also for a param listed twice by the same
            // object, which TryAdd rejects too.
            foreach (var p in obj.OwnedParams)
            {
                // Same invariant as the reducer's CreateChunk / ModifyObject checks (spec 5.4/5.5):
                // one param, one owner.
                if (!paramOwner.TryAdd(p, obj.Id))
                {
                    throw new CollabInitializationException(
                        $"param {p} is claimed by more than one object in the bootstrap set " +
                        $"({paramOwner[p]} and {obj.Id})");
                }
            }
        }

        // 2. Edge endpoints must resolve to params an object actually owns.
        foreach (var edge in edges)
        {
            // The source and target are checked separately so the error names the endpoint that is
            // missing. Neither check looks at which object owns the param.
            if (!paramOwner.ContainsKey(edge.SourceParamId))
            {
                throw new CollabInitializationException(
                    $"edge source param {edge.SourceParamId} (-> {edge.TargetParamId}) is not " +
                    $"owned by any object in the bootstrap set");
            }

            if (!paramOwner.ContainsKey(edge.TargetParamId))
            {
                throw new CollabInitializationException(
                    $"edge target param {edge.TargetParamId} (<- {edge.SourceParamId}) is not " +
                    $"owned by any object in the bootstrap set");
            }
        }

        // 3. Group membership must only reference objects actually in the set — a group's
        // member ids must all resolve.
        foreach (var obj in objects)
        {
            // This runs as a second pass, after every id is known, so a group may reference a
            // member that appears later in the list.
            if (obj.State is GroupState group)
            {
                foreach (var member in group.MemberIds)
                {
                    if (!ids.Contains(member))
                    {
                        throw new CollabInitializationException(
                            $"group {obj.Id} references member {member}, which is not in the bootstrap set");
                    }
                }
            }
        }

        // 4. TargetSourceIndex contiguity check (spec 795-800): for every target param, its
        // incoming TargetSourceIndex values must be exactly {0, 1, ..., n-1} with no
        // duplicates or gaps. Validated by sorting the indices and comparing each to its position.
        foreach (var group in edges.GroupBy(e => e.TargetParamId))
        {
            // Example: indices {0,1,2} pass. {0,2} fails at position 1, and {0,0,1} fails at
            // position 1. Sorting makes the input order irrelevant.
            var indices = group.Select(e => e.TargetSourceIndex).OrderBy(i => i).ToList();
            for (var expected = 0; expected < indices.Count; expected++)
            {
                if (indices[expected] != expected)
                {
                    throw new CollabInitializationException(
                        $"target param {group.Key} has {indices.Count} incoming edge(s) but " +
                        $"TargetSourceIndex values {{{string.Join(",", indices)}}} are not a contiguous " +
                        $"0..{indices.Count - 1} range (duplicate or gap)");
                }
            }
        }

        // Nothing is built until every check has passed, so a throw never leaves a partially
        // populated document.
        var document = new CollabDocument();
        foreach (var obj in objects)
        {
            document.PutObject(obj);
        }

        foreach (var edge in edges)
        {
            document.AddEdge(edge);
        }

        return document;
    }
}
