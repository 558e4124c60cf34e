using System;
using System.Collections.Generic;
using System.Linq;

namespace CollabCore;

/// <summary>
/// Thrown when an op fails structural validation (spec 5.5). The document is left untouched.
/// </summary>
public sealed class OperationRejectedException : Exception
{
    public Operation Operation { get; }

    public OperationRejectedException(Operation operation, string message) : base(message)
    {
        Operation = operation;
    }
}

/// <summary>Thrown when an op's <c>ServerSequence</c> is not exactly <c>LastSequence + 1</c>.</summary>
public sealed class SequenceGapException : Exception
{
    public long Expected { get; }

    public long Actual { get; }

    public SequenceGapException(long expected, long actual) :
        base($"server sequence gap: expected {expected}, got {actual}")
    {
        Expected = expected;
        Actual = actual;
    }
}

/// <summary>
/// The canonical op reducer (widened architecture spec 5.4, 5.5, 5.6, 1.7). Deterministic and
/// server-only: given the same canonical document plus the same totally ordered operation stream,
/// every Worker replica produces the same canonical document (spec 1.7, 5.4).
///
/// Pure in-memory apply/validate — no I/O, no async, no database. This type mutates the
/// caller-supplied <see cref="CollabDocument"/> in place and returns a batch of
/// <see cref="ModelEffect"/> instructions rather than performing effects itself (widened spec 5.6).
///
/// Validation is strict and reference-based (spec 5.5): an unknown/malformed reference is
/// rejected, not skipped.
///
/// Holds per-document sequencing/dedup state (<see cref="LastSequence"/>, the applied
/// <see cref="OperationId"/> set) and exposes apply for an already-constructed op
/// (spec 5.4 ordering: stream-layer sequencing vs applied-ID dedup).
/// </summary>
public sealed class CollabReducer
{
    /// <summary>
    /// Advanced only by Apply, and only after the op validated and applied without throwing.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// Grows with every applied op and is never pruned. Repeats are recognised by Id alone,
    /// whatever their sequence number.
    /// </summary>
    private readonly HashSet<OperationId> _applied = new();

    public CollabReducer(long initialSequence = 0)
    {
        _lastSequence = initialSequence;
    }

    /// <summary>The most recent successfully applied op's <c>ServerSequence</c> (0 if none).</summary>
    public long LastSequence => _lastSequence;

    /// <summary>
    /// Construct an op for <paramref name="payload"/> with a fresh id and the sequence number
    /// <c>LastSequence + 1</c>, validate it, and apply it to <paramref name="doc"/>, returning its
    /// effect batch. Unlike <see cref="Apply"/>, this neither records the op in the applied set
    /// nor advances <see cref="LastSequence"/>.
    /// </summary>
    public IReadOnlyList<ModelEffect> ApplyLegacy(CollabDocument doc, OperationPayload payload)
    {
        // Reuses the next sequence number but never advances it. Consecutive ApplyLegacy calls
        // therefore build ops with the same ServerSequence.
        var op = new Operation(OperationId.New(), _lastSequence + 1, payload);
        Validate(doc, op);
        return ApplyValidated(doc, op);
    }

    /// <summary>
    /// Apply a sequenced op to <paramref name="doc"/> (widened spec 5.6 reducer contract).
    ///
    /// Idempotent on <paramref name="op"/>.Id itself (spec 1313-1317, 5.4): re-applying an op
    /// already in the applied set returns its empty apply result and does NOT invoke any
    /// duplicate side-effect path.
    ///
    /// An op whose <c>ServerSequence</c> is not exactly <c>LastSequence + 1</c> throws
    /// <see cref="SequenceGapException"/>. A structurally invalid op (spec 5.5) throws
    /// <see cref="OperationRejectedException"/>, and <paramref name="doc"/> is left untouched.
    /// </summary>
    public ApplyResult Apply(CollabDocument doc, Operation op)
    {
        // The dedup check comes before the sequence check. A replayed op with an old sequence
        // number returns an empty result instead of throwing SequenceGapException.
        if (_applied.Contains(op.Id))
        {
            return ApplyResult.Empty(op);
        }

        var expected = _lastSequence + 1;
        // The sequence must be exactly one higher than the last. Example: with LastSequence 7,
        // only 8 is accepted; 7 or 9 throws.
        if (op.ServerSequence != expected)
        {
            throw new SequenceGapException(expected, op.ServerSequence);
        }

        // Validate comes before any mutation, so a rejected op leaves both the document and the
        // sequencing state unchanged.
        Validate(doc, op);
        var effects = ApplyValidated(doc, op);

        // The op is recorded only after ApplyValidated returns. A throw partway through leaves the
        // op unrecorded, so it can be retried.
        _applied.Add(op.Id);
        _lastSequence = op.ServerSequence;

        return new ApplyResult(op, effects);
    }

    /// <summary>
    /// Timing-free, pure structural validation (spec 3.2). Throws <see cref="OperationRejectedException"/>
    /// on a structural violation; returns normally on a valid op. Does not mutate
    /// <paramref name="doc"/>.
    /// </summary>
    private static void Validate(CollabDocument doc, Operation op)
    {
        switch (op.Payload)
        {
            case CreateObjectPayload create:
                // Create never replaces an object, even though PutObject would allow a replace.
                if (doc.ContainsObject(create.Object.Id))
                {
                    throw new OperationRejectedException(op,
                        $"CreateObject target {create.Object.Id} already exists - use ModifyObject to change an existing identity");
                }

                // The collision check ignores params already owned by this same id. Because of the
                // existence check just above, no such param can exist here.
                ValidateNoParamCollision(doc, create.Object, op);
                break;

            case CreateChunkPayload chunk:
            {
                // Ids are checked against the document and also within the chunk, since PutObject
                // would otherwise let a later duplicate overwrite an earlier one.
                var newIds = new HashSet<ObjectId>();
                // Param ownership within the chunk itself (spec 5.4 CreateChunk allowed op
                // classes), separate from collision against the existing canonical document.
                var chunkParamOwner = new Dictionary<ParamId, ObjectId>();
                foreach (var obj in chunk.Objects)
                {
                    if (doc.ContainsObject(obj.Id))
                    {
                        throw new OperationRejectedException(op,
                            $"CreateChunk object {obj.Id} already exists in the canonical document");
                    }

                    if (!newIds.Add(obj.Id))
                    {
                        throw new OperationRejectedException(op,
                            $"CreateChunk contains duplicate ObjectId {obj.Id}");
                    }

                    foreach (var p in obj.OwnedParams)
                    {
                        if (doc.ContainsParam(p))
                        {
                            throw new OperationRejectedException(op,
                                $"CreateChunk param {p} collides with an existing canonical param already owned by {doc.OwnerOf(p)}");
                        }

                        if (!chunkParamOwner.TryAdd(p, obj.Id))
                        {
                            throw new OperationRejectedException(op,
                                $"CreateChunk param {p} is claimed by more than one object in the same chunk ({chunkParamOwner[p]} and {obj.Id})");
                        }
                    }
                }

                var chunkParams = chunkParamOwner.Keys;

                foreach (var edge in chunk.Edges)
                {
                    // A chunk edge may link a new param to an existing canonical one, in either
                    // direction.
                    if (!chunkParams.Contains(edge.SourceParamId) && !doc.ContainsParam(edge.SourceParamId))
                    {
                        throw new OperationRejectedException(op,
                            $"CreateChunk edge source param {edge.SourceParamId} is not in the chunk or the canonical document");
                    }

                    if (!chunkParams.Contains(edge.TargetParamId) && !doc.ContainsParam(edge.TargetParamId))
                    {
                        throw new OperationRejectedException(op,
                            $"CreateChunk edge target param {edge.TargetParamId} is not in the chunk or the canonical document");
                    }
                }

                break;
            }

            case ModifyObjectPayload modify:
                // An unknown target is rejected; a null NewState is accepted without checks.
                if (!doc.Objects.TryGetValue(modify.TargetId, out var existing))
                {
                    throw new OperationRejectedException(op,
                        $"ModifyObject target {modify.TargetId} does not exist in the canonical document");
                }

                if (modify.NewState is not null)
                {
                    // Validation reduces to: the params the object would own under the new state
                    // must not include a param already owned by a DIFFERENT object than the target.
                    var candidate = existing with { State = modify.NewState };
                    // Only newly gained params are checked; params the object already owns are
                    // kept.
                    foreach (var p in candidate.OwnedParams.Except(existing.OwnedParams))
                    {
                        var owner = doc.OwnerOf(p);
                        if (owner is not null && owner != modify.TargetId)
                        {
                            throw new OperationRejectedException(op,
                                $"ModifyObject on {modify.TargetId} would claim param {p} already owned by {owner}");
                        }
                    }
                }

                break;

            case DeleteObjectPayload delete:
                // An unknown target is rejected here, yet ApplyValidated still handles a null from
                // RemoveObject.
                if (!doc.ContainsObject(delete.TargetId))
                {
                    throw new OperationRejectedException(op,
                        $"DeleteObject target {delete.TargetId} does not exist in the canonical document");
                }

                break;

            case ConnectEdgePayload connect:
                // Both endpoints must already be owned. Accepting an edge to an unknown param
                // would leave one that no cascade could ever remove.
                if (!doc.ContainsParam(connect.Edge.SourceParamId))
                {
                    throw new OperationRejectedException(op,
                        $"ConnectEdge source param {connect.Edge.SourceParamId} is not in the canonical document");
                }

                if (!doc.ContainsParam(connect.Edge.TargetParamId))
                {
                    throw new OperationRejectedException(op,
                        $"ConnectEdge target param {connect.Edge.TargetParamId} is not in the canonical document");
                }

                break;

            case DisconnectEdgePayload:
                // Idempotent: disconnecting an edge that isn't present is accepted but a no-op
                // (widened spec 5.4/5.5). Apply checks containment before mutating.
                break;
        }
    }

    /// <summary>
    /// The owner == obj.Id case lets an object re-claim its own params without a false collision.
    /// </summary>
    private static void ValidateNoParamCollision(CollabDocument doc, CollabObject obj, Operation op)
    {
        foreach (var p in obj.OwnedParams)
        {
            var owner = doc.OwnerOf(p);
            if (owner is not null && owner != obj.Id)
            {
                throw new OperationRejectedException(op,
                    $"param {p} is already owned by object {owner}, cannot be claimed by {obj.Id}");
            }
        }
    }

    /// <summary>
    /// Mutate <paramref name="doc"/> per an already validated op and compute its effect batch.
    /// No validation here — callers must have called <see cref="Validate"/> first.
    /// </summary>
    private static IReadOnlyList<ModelEffect> ApplyValidated(CollabDocument doc, Operation op)
    {
        var effects = new List<ModelEffect>();

        switch (op.Payload)
        {
            case CreateObjectPayload create:
                doc.PutObject(create.Object);
                effects.Add(new ObjectCreated(create.Object));
                break;

            case CreateChunkPayload chunk:
                foreach (var obj in chunk.Objects)
                {
                    doc.PutObject(obj);
                }

                foreach (var edge in chunk.Edges)
                {
                    doc.AddEdge(edge);
                }

                effects.Add(new ChunkCreated(chunk.Objects, chunk.Edges));
                break;

            case ModifyObjectPayload modify:
                if (doc.Objects.TryGetValue(modify.TargetId, out var existing))
                {
                    // NewBootstrap updates Bootstrap independently of State — a pure
                    // re-materialization request leaves NewState null.
                    var updated = existing with
                    {
                        State = modify.NewState ?? existing.State,
                        Bootstrap = modify.NewBootstrap ?? existing.Bootstrap,
                    };

                    // The removed params are computed before PutObject, while the old ownership is
                    // still known.
                    var removedParams = existing.OwnedParams.Except(updated.OwnedParams).ToHashSet();

                    doc.PutObject(updated);
                    effects.Add(new ObjectModified(modify.TargetId, modify.NewState, modify.NewBootstrap));

                    if (removedParams.Count > 0)
                    {
                        // Cascade: edges touching a removed param are removed from the model.
                        foreach (var edge in doc.Connections.Where(e =>
                                     removedParams.Contains(e.SourceParamId) ||
                                     removedParams.Contains(e.TargetParamId)).ToList())
                        {
                            doc.RemoveEdge(edge);
                            effects.Add(new EdgeDisconnected(edge));
                        }
                    }
                }

                break;

            case DeleteObjectPayload delete:
                // The object is removed first so its params leave the index, then its edges are
                // cascaded using the returned object's param list.
                var removed = doc.RemoveObject(delete.TargetId);
                if (removed is not null)
                {
                    effects.Add(new ObjectDeleted(delete.TargetId, removed));

                    var owned = removed.OwnedParams;
                    if (owned.Count > 0)
                    {
                        // Cascade: edges touching any of the deleted object's params are removed.
                        foreach (var edge in doc.Connections.Where(e =>
                                     owned.Contains(e.SourceParamId) || owned.Contains(e.TargetParamId)).ToList())
                        {
                            doc.RemoveEdge(edge);
                            effects.Add(new EdgeDisconnected(edge));
                        }
                    }

                    // Cascade: remove the deleted id from any surviving group's member set.
                    effects.AddRange(CascadeGroupMembership(doc, delete.TargetId));
                }

                break;

            case ConnectEdgePayload connect:
                // Reconnecting an edge that already exists is a no-op with no effect emitted.
                if (doc.AddEdge(connect.Edge))
                {
                    effects.Add(new EdgeConnected(connect.Edge));
                }

                break;

            case DisconnectEdgePayload disconnect:
                if (doc.RemoveEdge(disconnect.Edge))
                {
                    effects.Add(new EdgeDisconnected(disconnect.Edge));
                }

                break;
        }

        return effects;
    }

    /// <summary>
    /// Group-membership cascade (widened spec 5.1 / architecture 2.4): remove a deleted object
    /// id from any group's member set. Only emits an effect for objects that actually changed.
    /// </summary>
    private static IEnumerable<ModelEffect> CascadeGroupMembership(CollabDocument doc, ObjectId removedId)
    {
        // The object table is snapshotted because PutObject replaces entries during the loop.
        foreach (var (id, obj) in doc.Objects.ToList())
        {
            if (obj.State is GroupState group && group.MemberIds.Contains(removedId))
            {
                // Every occurrence of the removed id is filtered out, including duplicates.
                var updated = group with { MemberIds = group.MemberIds.Where(m => m != removedId).ToList() };
                doc.PutObject(obj with { State = updated });
                // A state-only change requests no re-materialization (null payload).
                yield return new ObjectModified(id, updated, null);
            }
        }
    }
}
