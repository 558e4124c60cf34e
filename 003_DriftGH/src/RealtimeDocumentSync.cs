using System.Text.Json;
using CollabCore;
using Drift.Grasshopper;
using Grasshopper.Kernel;

namespace DriftGH;

/// <summary>
/// Applies to a live canvas what the server commits. Core ops arrive in semantic order and run
/// through the same <see cref="CollabReducer"/> as the server's, and their effects are realized by a
/// <see cref="ChunkMaterializer"/>; other ops carry one object's XML and are applied directly.
/// Everything an op touches is marked in the change tracker, so a remote edit is never taken for a
/// local one, and the undo steps that touch it are dropped.
/// </summary>
internal sealed class RealtimeDocumentSync
{
    private static readonly IReadOnlyDictionary<string, string> EmptyProperties = new Dictionary<string, string>();

    private readonly RealtimeSession _session;
    private readonly RealtimeChangeTracker _tracker = new();
    private readonly List<IGH_DocumentObject> _touched = new();
    private CollabReducer _reducer = new();
    private GH_Document? _doc;
    private CollabDocument? _model;
    private ChunkMaterializer? _materializer;

    public RealtimeDocumentSync(RealtimeSession session) => _session = session;

    public int? DiagnosticChunkMaterializerPendingEdgeCount => _materializer?.PendingEdgeCount;

    public int? DiagnosticCollabDocumentObjectCount => _model?.Objects.Count;

    public bool DiagnosticIsChunkSettled(Guid chunkOpId) => _materializer?.IsChunkSettled(new OperationId(chunkOpId)) ?? false;

    /// <summary>Takes the canvas as it stands as the canonical model the committed ops continue from.</summary>
    public void Start(GH_Document doc)
    {
        _doc = doc;
        var (objects, edges, _) = GhSemanticExtractor.ExtractAll(doc);
        _model = CollabDocumentBootstrap.Build(objects, edges);
        _materializer = new ChunkMaterializer(doc);
        _materializer.SeedExisting(_model);
        _materializer.ObjectTouched += _touched.Add;
        _tracker.ResetBaseline(doc);
    }

    /// <summary>The next committed op the model takes is the one after <paramref name="sequence"/>.</summary>
    public void SeedSemanticSequence(long sequence) => _reducer = new CollabReducer(sequence);

    public void OnOrderedCommittedOp(CommittedCoreOp op)
    {
        if (_doc is null || _model is null || _materializer is null)
            throw new InvalidOperationException("RealtimeDocumentSync.Start must run before committed ops arrive.");

        var operation = new Operation(new OperationId(Guid.Parse(op.OpId!)), op.Sequence, ToPayload(op.OpType, op.PayloadJson));
        var result = _reducer.Apply(_model, operation);
        var removed = new List<Guid>();
        _touched.Clear();

        foreach (var effect in result.Effects)
        {
            switch (effect)
            {
                // This client's own ops are already on its canvas: only the registrations follow.
                case ChunkCreated chunk when op.IsLocal:
                    foreach (var obj in chunk.Objects) _materializer.RegisterMaterialized(obj);
                    break;
                case ChunkCreated chunk:
                    _materializer.ApplyChunkCreated(operation.Id, chunk);
                    break;
                case ObjectModified { NewBootstrap: { } payload } modified:
                    if (!op.IsLocal && _doc.FindObject(modified.Id.Value, true) is { } target)
                        GhDocumentSnapshot.ApplyObjectXmlInPlace(_doc, target, payload.Blob);
                    _materializer.RegisterMaterialized(_model.Objects[modified.Id]);
                    break;
                case ObjectDeleted deleted:
                    if (!op.IsLocal && _doc.FindObject(deleted.Id.Value, true) is { } gone)
                        _doc.RemoveObject(gone, false);
                    _materializer.UnregisterObject(deleted.LastKnown);
                    _tracker.MarkRemoved(deleted.Id.Value);
                    removed.Add(deleted.Id.Value);
                    break;
                case EdgeConnected connected when !op.IsLocal:
                    ReconcileSourcesOf(connected.Edge.TargetParamId);
                    break;
                case EdgeDisconnected disconnected when !op.IsLocal:
                    ReconcileSourcesOf(disconnected.Edge.TargetParamId);
                    break;
            }
        }

        // A target's wires follow the canonical edges into it, in TargetSourceIndex order.
        void ReconcileSourcesOf(ParamId target) => _materializer.ReconcileTargetSources(target, _model.Connections
            .Where(e => e.TargetParamId == target).OrderBy(e => e.TargetSourceIndex).ToList());

        foreach (var obj in _touched.Distinct().Where(o => !removed.Contains(o.InstanceGuid)))
            _tracker.MarkSemanticSynced(obj.InstanceGuid, obj);
        if (!op.IsLocal)
            CollaborationUndoHistory.Invalidate(_doc, _touched.Select(o => o.InstanceGuid).Concat(removed));
    }

    /// <summary>
    /// An op outside the semantic order carries one object's XML: a lock marker, a move, or a full
    /// update; an object not on the canvas yet is added. This client's own echoes change nothing.
    /// </summary>
    public void ApplyIncomingOp(RtOpIn op)
    {
        if (op.IsLocal || _doc is null || string.IsNullOrEmpty(op.ObjectXml) || !Guid.TryParse(op.ObjectGuid, out var guid))
            return;

        var existing = _doc.FindObject(guid, true);
        if (existing is null)
        {
            existing = GhDocumentSnapshot.AddNewObjectFromXml(_doc, op.ObjectXml);
            if (existing is null) return;
            _tracker.MarkSynced(guid, existing);
        }
        else if (GhDocumentSnapshot.TryReadLockedChange(op.ObjectXml, guid, out var locked))
        {
            if (existing is not IGH_ActiveObject active) return;
            active.Locked = locked;
            _tracker.MarkLockedSynced(active);
        }
        else
        {
            if (!GhDocumentSnapshot.TryApplyPositionOnly(_doc, existing, op.ObjectXml))
                GhDocumentSnapshot.ApplyObjectXmlInPlace(_doc, existing, op.ObjectXml);
            _tracker.MarkSynced(guid, existing);
        }
        CollaborationUndoHistory.Invalidate(_doc, new[] { guid });
    }

    /// <summary>A core op's payload as a CollabCore payload; the server stand-in reads ops the same way.</summary>
    internal static OperationPayload ToPayload(string? opType, string? payloadJson)
    {
        var json = payloadJson ?? throw new InvalidOperationException($"Committed {opType} op has no payload.");
        switch (opType)
        {
            case "create_chunk":
                var chunk = JsonSerializer.Deserialize<RtChunkPayload>(json, RtJson.Options)!;
                return new CreateChunkPayload(
                    chunk.Objects.Select(ToCollabObject).ToList(),
                    chunk.Edges.Select(e => ToEdge(e.SourceParamGuid, e.TargetParamGuid, e.TargetSourceIndex)).ToList());
            case "modify_object":
                var modify = JsonSerializer.Deserialize<RtModifyPayload>(json, RtJson.Options)!;
                var changed = modify.Object is null ? null : ToCollabObject(modify.Object);
                return new ModifyObjectPayload(new ObjectId(Guid.Parse(modify.TargetObjectGuid!)), changed?.State,
                    string.IsNullOrEmpty(modify.Object?.ObjectXml) ? null : changed!.Bootstrap);
            case "delete_object":
                var delete = JsonSerializer.Deserialize<RtDeletePayload>(json, RtJson.Options)!;
                return new DeleteObjectPayload(new ObjectId(Guid.Parse(delete.TargetObjectGuid!)));
            case "connect_edge":
            case "disconnect_edge":
                var wire = JsonSerializer.Deserialize<RtEdgePayload>(json, RtJson.Options)!;
                var edge = ToEdge(wire.SourceParamGuid, wire.TargetParamGuid, wire.TargetSourceIndex);
                return opType == "connect_edge" ? new ConnectEdgePayload(edge) : new DisconnectEdgePayload(edge);
            default:
                throw new NotSupportedException($"Committed op type '{opType}' has no core payload.");
        }
    }

    private static Edge ToEdge(string? source, string? target, int index) =>
        new(new ParamId(Guid.Parse(source!)), new ParamId(Guid.Parse(target!)), index);

    /// <summary>A wire object's Kind is the <see cref="ObjectKind"/> name in camelCase.</summary>
    private static CollabObject ToCollabObject(RtChunkObject wire)
    {
        var kind = Enum.Parse<ObjectKind>(wire.Kind!, ignoreCase: true);
        var pivot = new Point2D(wire.PivotX, wire.PivotY);
        var slots = wire.Params
            .Select(p => new ParamSlot(new ParamId(Guid.Parse(p.ParamGuid!)), Enum.Parse<ParamSide>(p.Side!, ignoreCase: true), p.Index))
            .ToList();
        ObjectState state = kind switch
        {
            ObjectKind.Component => new ComponentState(wire.GhTypeGuid ?? "", wire.NickName ?? "", pivot, slots, EmptyProperties),
            ObjectKind.StandaloneParam => new ParamState(wire.GhTypeGuid ?? "", wire.NickName, pivot, wire.ValueKind switch
            {
                "number" when wire.ValueNumber is { } number => new NumberValue(number),
                "boolean" when wire.ValueBoolean is { } boolean => new BooleanValue(boolean),
                "text" when wire.ValueText is { } text => new TextValue(text),
                _ => null,
            }),
            ObjectKind.Group => new GroupState(wire.NickName,
                (wire.GroupMemberGuids ?? new List<string>()).Select(g => new ObjectId(Guid.Parse(g))).ToList(), wire.GroupColor),
            ObjectKind.Scribble => new ScribbleState(wire.ScribbleText ?? "",
                new Rect2D(wire.PivotX, wire.PivotY, wire.BoundsW ?? 0, wire.BoundsH ?? 0)),
            ObjectKind.Cluster => new ClusterState(wire.NickName ?? "", pivot, slots.Count > 0 ? slots : null),
            _ => throw new NotSupportedException($"Wire object kind '{wire.Kind}' has no state."),
        };
        return new CollabObject(new ObjectId(Guid.Parse(wire.ObjectGuid!)), kind, state,
            new MaterializationPayload("GHXML", wire.ObjectXml ?? ""));
    }
}
