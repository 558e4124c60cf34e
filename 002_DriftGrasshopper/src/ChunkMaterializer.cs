using CollabCore;
using Grasshopper.Kernel;

namespace Drift.Grasshopper;

/// <summary>
/// Turns CollabCore chunk effects into real <see cref="GH_Document"/>
/// mutations. The single place that bridges the pure core and Grasshopper.
/// </summary>
/// <remarks>
/// <para>
/// <b>Document placement</b>: each chunk is materialized into its own temporary scratch
/// <see cref="GH_Document"/>, its params get their proxy sources relinked there, and the
/// scratch document is then merged into the live document via
/// <see cref="GH_Document.MergeDocument"/>. Every merged object is afterwards looked up on
/// the live document by its <see cref="IGH_InstanceDescription.InstanceGuid"/>.
/// </para>
/// <para>
/// <b>Cross-chunk edges</b>: a chunk may carry an edge whose source or target param
/// lives in a <i>different</i> chunk that has not been materialized yet. Such an edge is
/// parked in <c>_pendingByEdge</c> until a later chunk's <see cref="RegisterMaterialized"/>
/// call provides the missing param, at which point <see cref="WakeWaiters"/> retries the edge.
/// </para>
/// <para>
/// <b>ChunkSettled</b>: every chunk gets a <see cref="ChunkSettlement"/> record over its
/// edges. <see cref="ChunkSettled"/> fires once that record reports all edges realized,
/// either right after the chunk's own pass or after the wake-retry that completes it.
/// </para>
/// </remarks>
public sealed class ChunkMaterializer
{
    private readonly GH_Document _liveDocument;
    private readonly GhRealizationState _realized;
    private bool _seeded;

    public ChunkMaterializer(GH_Document liveDocument)
    {
        _liveDocument = liveDocument ?? throw new ArgumentNullException(nameof(liveDocument));
        _realized = new GhRealizationState(_liveDocument);
    }

    /// <summary>
    /// Fired once a chunk's settlement record, opened by <see cref="ApplyChunkCreated"/>,
    /// reports every edge of the chunk realized on this canvas - either during the chunk's
    /// own pass or during a later wake-retry. See <see cref="IsChunkSettled"/> for the
    /// synchronous probe.
    /// </summary>
    public event Action<OperationId>? ChunkSettled;

    /// <summary>
    /// Fired after this canvas's document has actually been mutated by a Core
    /// operation or reconcile step.
    /// </summary>
    public event Action<IGH_DocumentObject>? ObjectTouched;

    /// <summary>Edges parked waiting on one or more of their endpoint params.</summary>
    private readonly Dictionary<Edge, PendingEdge> _pendingByEdge = new();

    /// <summary>Reverse index: the edges currently waiting on a given <see cref="ParamId"/>.</summary>
    private readonly Dictionary<ParamId, List<Edge>> _waitingByParamId = new();

    /// <summary>Per-chunk settlement state - see the ChunkSettled note on the class.</summary>
    private readonly Dictionary<OperationId, ChunkSettlement> _settlement = new();

    /// <summary>
    /// Synchronous, idempotent probe: <c>true</c> iff the chunk is known and its
    /// settlement record reports all of its edges realized.
    /// </summary>
    public bool IsChunkSettled(OperationId chunkId)
        => _settlement.TryGetValue(chunkId, out var s) && s.IsSettled;

    /// <summary>Edges currently parked waiting for a cross-chunk partner to materialize. For tests/diagnostics.</summary>
    public int PendingEdgeCount => _pendingByEdge.Count;

    /// <summary>
    /// Forgets a single object the server deleted from this canvas: drops its reverse-index
    /// entries (so <see cref="_realized"/> can never resolve a dead param) and the
    /// <see cref="_pendingByEdge"/>/<see cref="_waitingByParamId"/> bookkeeping that
    /// involves its params.
    /// </summary>
    public void UnregisterObject(CollabObject obj)
    {
        _realized.UnregisterObject(obj);

        // Drop any still-parked edges involving this object's params - they can't wake into a
        // RealizeEdge call against a param that no longer exists on this canvas. The chunk's
        // settlement record is left as it is.
        foreach (var edge in _pendingByEdge.Keys.Where(e => obj.OwnedParams.Contains(e.SourceParamId) || obj.OwnedParams.Contains(e.TargetParamId)).ToList())
            _pendingByEdge.Remove(edge);

        // Strip the waiting entries of its params as well, so a later registration of a param
        // with the same id does not find the old mapping.
        foreach (var paramId in obj.OwnedParams)
            _waitingByParamId.Remove(paramId);
    }

    /// <summary>
    /// Materializes every <see cref="CollabObject"/> declared by a just-applied
    /// <see cref="ChunkCreated"/> effect, registers the resulting GH objects against
    /// their Core <see cref="ObjectId"/>s, and attempts to realize each carried
    /// <see cref="Edge"/> (or park it until a later chunk's materialization).
    /// </summary>
    public void ApplyChunkCreated(OperationId chunkId, ChunkCreated effect)
    {
        var scratch = new GH_Document();

        foreach (var collabObj in effect.Objects)
        {
            // One object with no payload aborts the whole chunk before the merge, so a failing
            // chunk never reaches the live document partly built.
            if (collabObj.Bootstrap is null)
                throw new InvalidOperationException($"CreateChunk object {collabObj.Id} has no MaterializationPayload - cannot realize in GH.");

            var gh = GhReconstruction.DeserializeObject(collabObj.Bootstrap.Blob!);
            scratch.AddObject(gh, false);
        }

        // Second pass, inside the scratch document: proxy sources are relinked here, while
        // their partners from the same chunk are present in the scratch document.
        foreach (var obj in scratch.Objects)
        {
            foreach (var p in GhReconstruction.EnumerateParams(obj))
                p.RelinkProxySources(scratch);
        }

        // Merging happens only after relinking inside the scratch document, so proxy sources
        // already point at real params when they reach the live document.
        _liveDocument.MergeDocument(scratch);

        // Objects are registered only after the merge, because RegisterMaterialized looks each one
        // up on the live document by its id.
        foreach (var collabObj in effect.Objects)
            RegisterMaterialized(collabObj);

        // The record must exist before any edge is tried, because TryRealizeOrQueue and
        // RealizeEdge both report into it.
        var settlement = new ChunkSettlement(effect.Edges);
        // A chunk id that is applied again replaces its earlier record. Waiters from the earlier
        // run then resolve against the new record through _settlement.
        _settlement[chunkId] = settlement;

        // Realize edges grouped by target and ordered by their planned source index, so
        // the resulting source order follows the declared order rather than edge order.
        foreach (var group in effect.Edges.GroupBy(e => e.TargetParamId))
            foreach (var edge in group.OrderBy(e => e.TargetSourceIndex))
                TryRealizeOrQueue(chunkId, edge, settlement);

        // If every edge settled synchronously inside the loop above, no wake-retry will
        // report this chunk - so fire it here.
        if (settlement.IsSettled)
            ChunkSettled?.Invoke(chunkId);
    }

    /// <summary>
    /// Registers a merged GH object and its params as owned by <paramref name="collabObj"/>,
    /// checks that the params on the live document match the declared ones exactly,
    /// reports the object as touched, and wakes any parked edges waiting on its params.
    /// </summary>
    public void RegisterMaterialized(CollabObject collabObj)
    {
        // The lookup is not top-level-only, so objects nested inside other objects are found as well.
        var gh = _liveDocument.FindObject(collabObj.Id.Value, topLevelOnly: false)
            ?? throw new InvalidOperationException($"MergeDocument didn't produce object {collabObj.Id} on the live document.");

        _realized.RegisterObject(collabObj.Id, gh);

        // A paramless object of any kind other than keep-only-params and annotation has
        // nothing to check: report it touched and stop.
        if (collabObj.Kind != ObjectKind.KeepOnlyParams
            && collabObj.Kind != ObjectKind.Annotation
            && collabObj.OwnedParams.Count == 0)
        {
            ObjectTouched?.Invoke(gh);
            return;
        }

        var declaredParams = collabObj.OwnedParams;
        // Params are compared as sets of InstanceGuids. Order and duplicates do not count, only
        // membership.
        var merged = GhReconstruction.EnumerateParams(gh).Select(p => new ParamId(p.InstanceGuid)).ToHashSet();
        // Exact params-set parity, not just a non-empty one.
        if (!declaredParams.SetEquals(merged))
        {
            throw new MaterializationException(
                $"Materialization mismatch on {collabObj.Id}: Core expected params " +
                $"[{string.Join(",", declaredParams)}], GH actually produced [{string.Join(",", merged)}].");
        }

        foreach (var p in GhReconstruction.EnumerateParams(gh))
            _realized.RegisterParam(new ParamId(p.InstanceGuid), collabObj.Id);

        ObjectTouched?.Invoke(gh);

        // Parked edges are woken only after the params above are registered, so TryGetParam in
        // WakeWaiters can resolve them.
        foreach (var materialized in declaredParams)
            WakeWaiters(materialized);
    }

    /// <summary>
    /// Seeds the materializer with a bootstrap document whose objects are already present
    /// on the live canvas. Every <see cref="CollabObject"/> in <paramref name="bootstrapped"/>
    /// is looked up on the live document by its <see cref="ObjectId"/> ==
    /// <see cref="IGH_InstanceDescription.InstanceGuid"/> and must already be present - there
    /// is no scratch-document step here, unlike <see cref="ApplyChunkCreated"/>. May only be
    /// called once per instance, and only before any <see cref="ApplyChunkCreated"/>.
    /// </summary>
    public void SeedExisting(CollabDocument bootstrapped)
    {
        ArgumentNullException.ThrowIfNull(bootstrapped);
        if (_seeded) throw new InvalidOperationException("SeedExisting was already called on this ChunkMaterializer instance.");
        // Pending edges or settlement records mean a chunk has already been applied, so seeding
        // now would register objects underneath it.
        if (_pendingByEdge.Count > 0 || _settlement.Count > 0) throw new InvalidOperationException("SeedExisting must run before any ApplyChunkCreated - this instance has already processed a chunk.");

        foreach (var collabObj in bootstrapped.Objects.Values)
        {
            var gh = _liveDocument.FindObject(collabObj.Id.Value, topLevelOnly: false)
                ?? throw new MaterializationException(
                    $"Bootstrap seed mismatch: object {collabObj.Id} is in the bootstrapped " +
                    "CollabDocument but was not found on the live GH_Document.");

            _realized.RegisterObject(collabObj.Id, gh);

            // A paramless object of any kind other than keep-only-params and annotation has
            // nothing to check or register.
            if (collabObj.Kind != ObjectKind.KeepOnlyParams
                && collabObj.Kind != ObjectKind.Annotation
                && collabObj.OwnedParams.Count == 0)
                continue;

            var declaredParams = collabObj.OwnedParams;
            var merged = GhReconstruction.EnumerateParams(gh).Select(p => new ParamId(p.InstanceGuid)).ToHashSet();
            if (!declaredParams.SetEquals(merged))
            {
                throw new MaterializationException(
                    $"Bootstrap seed mismatch on {collabObj.Id}: CollabDocument expects params " +
                    $"[{string.Join(",", declaredParams)}], live GH_Document actually has [{string.Join(",", merged)}].");
            }

            foreach (var p in GhReconstruction.EnumerateParams(gh))
                _realized.RegisterParam(new ParamId(p.InstanceGuid), collabObj.Id);
        }

        // The flag is set only after every object has passed. A seed that throws part-way can
        // therefore be called again, though the objects it registered before the failure stay
        // registered.
        _seeded = true;
    }

    /// <summary>
    /// Tries to realize <paramref name="edge"/> now. If either endpoint param has not
    /// been registered yet, the edge is parked until <see cref="RegisterMaterialized"/>
    /// catches up.
    /// </summary>
    private void TryRealizeOrQueue(OperationId chunkId, Edge edge, ChunkSettlement settlement)
    {
        var source = _realized.TryGetParam(edge.SourceParamId);
        var target = _realized.TryGetParam(edge.TargetParamId);

        if (source is not null && target is not null)
        {
            RealizeEdge(edge, source, target, settlement);
            return;
        }

        var missing = new HashSet<ParamId>();
        if (source is null) missing.Add(edge.SourceParamId);
        if (target is null) missing.Add(edge.TargetParamId);

        // Writing by key means an edge that is queued again replaces its earlier pending entry.
        // It is added to each waiting list only once, so WakeWaiters never wires it twice.
        _pendingByEdge[edge] = new PendingEdge(chunkId, edge, missing);

        foreach (var paramId in missing)
        {
            if (!_waitingByParamId.TryGetValue(paramId, out var waiters))
                _waitingByParamId[paramId] = waiters = new List<Edge>();
            if (!waiters.Contains(edge))
                waiters.Add(edge);
        }
    }

    /// <summary>
    /// Wires a single edge once both endpoint params are registered (unless the wire
    /// already exists), verifies the wire is actually there afterwards, and retires this
    /// edge's contribution to its chunk's <see cref="ChunkSettlement"/>.
    /// </summary>
    private void RealizeEdge(Edge edge, IGH_Param source, IGH_Param target, ChunkSettlement settlement)
    {
        // A wire that is already present is not added twice. The edge still goes on to be marked
        // resolved, so applying the same edge again leaves one wire and still counts toward
        // settlement.
        if (!SourcesContain(target, source))
        {
            // The target's Sources list may already hold a placeholder carrying this source's
            // InstanceGuid. When it's present, swap that placeholder for the real source in
            // place (preserving its position) and re-add every current source. Otherwise,
            // fall back to a plain AddSource.
            var ghost = target.Sources.FirstOrDefault(p => p.InstanceGuid == source.InstanceGuid);

            if (ghost is not null)
            {
                // Matching is by reference against the one placeholder FirstOrDefault found. Any
                // other source with the same InstanceGuid is kept as it is.
                var reconciled = target.Sources.Select(p => ReferenceEquals(p, ghost) ? source : p).ToArray();
                // Sources are captured into reconciled before RemoveAllSources, so the
                // placeholder's slot survives. With sources [A, ghost, C] the result is [A,
                // source, C].
                target.RemoveAllSources();
                foreach (var s in reconciled) target.AddSource(s);
            }
            else
            {
                target.AddSource(source);
            }

            var h = target.Attributes?.GetTopLevel?.DocObject;
            if (h is not null)
                ObjectTouched?.Invoke(h);
        }

        // This check runs on both paths, so an AddSource the target silently refused fails loudly
        // here instead of being marked resolved.
        if (!SourcesContain(target, source))
        {
            throw new MaterializationException(
                $"AddSource on {edge.TargetParamId} did not produce the expected wire from {edge.SourceParamId}.");
        }

        settlement.MarkResolved(edge);
    }

    /// <summary>
    /// Re-aligns a target param's actual <see cref="IGH_Param.Sources"/> to match the
    /// canonical <paramref name="canonicalOrderedEdges"/>. Returns <c>null</c> if the target
    /// or any of the sources is not registered yet; otherwise returns the target's top-level
    /// document object, reporting it touched only when the sources had to be rewired.
    /// </summary>
    public IGH_DocumentObject? ReconcileTargetSources(ParamId targetParamId, IReadOnlyList<Edge> canonicalOrderedEdges)
    {
        // Null means "not yet" rather than a failure, so the caller can try again once the missing
        // params have registered.
        var target = _realized.TryGetParam(targetParamId);
        if (target is null)
            return null;

        var desired = new List<IGH_Param>(canonicalOrderedEdges.Count);
        foreach (var edge in canonicalOrderedEdges)
        {
            var source = _realized.TryGetParam(edge.SourceParamId);
            if (source is null)
                return null;

            desired.Add(source);
        }

        var current = target.Sources.ToList();
        // Sources are compared by reference, so a placeholder that merely carries the same
        // InstanceGuid still counts as out of order and gets rewired.
        if (SequenceMatchesByReference(current, desired))
            return target.Attributes?.GetTopLevel?.DocObject;

        // All current sources are removed and the desired ones added again, so order comes from
        // add order. Sources not in the canonical list are dropped.
        foreach (var s in current) target.RemoveSource(s);
        foreach (var s in desired) target.AddSource(s);

        var after = target.Sources.ToList();
        // This catches a target that refused or reordered sources. An AddSource that was silently
        // rejected would otherwise leave the order wrong.
        if (!SequenceMatchesByReference(after, desired))
            throw new MaterializationException(
                $"ReconcileTargetSources on {targetParamId} did not converge to the expected order " +
                $"(wanted [{string.Join(",", desired.Select(s => s.InstanceGuid))}], " +
                $"got [{string.Join(",", after.Select(s => s.InstanceGuid))}]).");

        var doc = target.Attributes?.GetTopLevel?.DocObject;
        if (doc is not null)
            ObjectTouched?.Invoke(doc);

        return doc;
    }

    private static bool SequenceMatchesByReference(IReadOnlyList<IGH_Param> a, IReadOnlyList<IGH_Param> b)
    {
        // Lists of different length never match. Two empty lists match, so a target with no
        // sources and an empty canonical list is left as it is.
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (!ReferenceEquals(a[i], b[i])) return false;
        }
        return true;
    }

    private static bool SourcesContain(IGH_Param target, IGH_Param source)
    {
        for (var i = 0; i < target.SourceCount; i++)
        {
            if (ReferenceEquals(target.Sources[i], source)) return true;
        }
        return false;
    }

    /// <summary>
    /// Called after <paramref name="materialized"/> becomes available: any parked edges
    /// waiting on it whose remaining missing endpoints are now all present get wired.
    /// </summary>
    private void WakeWaiters(ParamId materialized)
    {
        // Remove with out both fetches the waiters and clears the entry, so a param that registers
        // again does not wake the same list twice.
        if (!_waitingByParamId.Remove(materialized, out var waiters))
            return;

        var runnable = new List<Edge>();
        foreach (var edge in waiters)
        {
            // A waiter with no pending entry was dropped by UnregisterObject or already realized,
            // so it is skipped instead of looked up.
            if (!_pendingByEdge.TryGetValue(edge, out var pending))
                continue;

            // StillMissing only shrinks here. An edge that waits on both endpoints becomes
            // runnable only after the second of its params has been registered.
            pending.StillMissing.Remove(materialized);
            if (pending.StillMissing.Count == 0)
                runnable.Add(edge);
        }

        // Re-realize in planned per-target order, for the same reason documented
        // in ApplyChunkCreated.
        foreach (var group in runnable.GroupBy(e => e.TargetParamId))
        {
            foreach (var edge in group.OrderBy(e => e.TargetSourceIndex))
            {
                var pending = _pendingByEdge[edge];
                var source = _realized.TryGetParam(edge.SourceParamId);
                var target = _realized.TryGetParam(edge.TargetParamId);
                // Both endpoints are resolved again here, since the reverse index may have lost
                // one after the edge was queued.
                if (source is null || target is null)
                    continue;

                // The edge is removed from the pending map before it is wired. If RealizeEdge
                // throws, the edge stays out of both indexes, because its waiting entry was
                // already taken by Remove above.
                _pendingByEdge.Remove(edge);
                RealizeEdge(edge, source, target, _settlement[pending.ChunkId]);

                // Fire as soon as this chunk's record closes, same as the synchronous
                // branch in ApplyChunkCreated.
                if (_settlement[pending.ChunkId].IsSettled)
                    ChunkSettled?.Invoke(pending.ChunkId);
            }
        }
    }
}
