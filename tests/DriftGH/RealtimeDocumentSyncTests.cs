/*
 * Drives the document sync the way a session would. Committed ops are built as JSON payloads from
 * objects made on a separate sender document, passed to the sync in sequence order, and checked
 * against the live canvas and the sync's collaborative model. Start must run first, and sequences
 * must follow on from the seeded value.
 */
using System.Drawing;
using CollabCore;
using DriftGH;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo.Actions;
using static Collab.Tests.DriftGrasshopper.Canvas;
using static Collab.Tests.DriftGH.Wire;

namespace Collab.Tests.DriftGH;

public class RealtimeDocumentSyncTests
{
    /// <summary>
    /// The receiving canvas that the sync is bound to.
    /// </summary>
    private readonly GH_Document _canvas = new();
    /// <summary>
    /// Scratch document where objects are built before being turned into wire form. It is never
    /// bound to the sync.
    /// </summary>
    private readonly GH_Document _sender = new();
    private readonly RealtimeDocumentSync _sync = new(new RealtimeSession());

    /// <summary>
    /// Seeding the sequence at 0 makes 1 the only acceptable next committed sequence.
    /// </summary>
    private void Start()
    {
        _sync.Start(_canvas);
        _sync.SeedSemanticSequence(0);
    }

    /// <summary>
    /// The materialized object keeps the sender's InstanceGuid, so a lookup by that GUID finds the
    /// live copy.
    /// </summary>
    private T Live<T>(IGH_DocumentObject obj) => (T)_canvas.FindObject(obj.InstanceGuid, false)!;

    [Fact]
    public void CommittedOps_TurnUpOnTheCanvas()
    {
        Start();
        var x = Slider(_sender, 1m);
        var y = Slider(_sender, 2m);
        var add = Addition(_sender);
        var panel = Panel(_sender);
        var a = add.Params.Input[0];

        // Edge indices set each target's source order. The panel gets y at index 0 and x at index
        // 1.
        _sync.OnOrderedCommittedOp(Committed(1, "create_chunk", new RtChunkPayload
        {
            Objects = { Of(x), Of(y), Of(add), Of(panel) },
            Edges = { Edge(x, a, 0), Edge(y, panel, 0), Edge(x, panel, 1) },
        }));
        Assert.Equal(4, _canvas.ObjectCount);
        Assert.Equal(new[] { Live<IGH_Param>(x) }, Live<IGH_Param>(a).Sources);
        Assert.Equal(new[] { Live<IGH_Param>(y), Live<IGH_Param>(x) }, Live<IGH_Param>(panel).Sources);

        var edited = Copy(x);
        edited.CurrentValue = 7m;
        // The modified object is a deserialized copy with a new value, sent against the existing
        // GUID.
        _sync.OnOrderedCommittedOp(Committed(2, "modify_object", new RtModifyPayload { TargetObjectGuid = x.InstanceGuid.ToString(), Object = Of(edited) }));
        Assert.Equal(7m, Live<GH_NumberSlider>(x).CurrentValue);

        _sync.OnOrderedCommittedOp(Committed(3, "connect_edge", EdgePayload(y, a, 1)));
        Assert.Equal(new[] { Live<IGH_Param>(x), Live<IGH_Param>(y) }, Live<IGH_Param>(a).Sources);

        _sync.OnOrderedCommittedOp(Committed(4, "disconnect_edge", EdgePayload(x, a, 0)));
        Assert.Equal(new[] { Live<IGH_Param>(y) }, Live<IGH_Param>(a).Sources);

        // Deleting y also removes every wire it fed, which leaves the panel with only x.
        _sync.OnOrderedCommittedOp(Committed(5, "delete_object", new RtDeletePayload { TargetObjectGuid = y.InstanceGuid.ToString() }));
        Assert.Null(_canvas.FindObject(y.InstanceGuid, true));
        Assert.Empty(Live<IGH_Param>(a).Sources);
        Assert.Equal(new[] { Live<IGH_Param>(x) }, Live<IGH_Param>(panel).Sources);
        // Four objects minus the deleted y leaves three in the model, and no edge is still parked.
        Assert.Equal(3, _sync.DiagnosticCollabDocumentObjectCount);
        Assert.Equal(0, _sync.DiagnosticChunkMaterializerPendingEdgeCount);
    }

    [Fact]
    public void LocalOp_AdvancesTheModelWithoutCreatingAgain()
    {
        Start();
        var mine = Slider(_canvas);
        var panel = Panel(_sender);
        // The remote chunk wires from a slider that exists on the canvas only because of the local
        // op.
        var remote = Committed(2, "create_chunk", new RtChunkPayload { Objects = { Of(panel) }, Edges = { Edge(mine, panel, 0) } });

        // A local op is already on the canvas, so applying it only advances the model. The canvas
        // count of 2 below shows no duplicate was created.
        _sync.OnOrderedCommittedOp(Committed(1, "create_chunk", new RtChunkPayload { Objects = { Of(mine) } }, local: true));
        _sync.OnOrderedCommittedOp(remote);

        Assert.Equal(2, _canvas.ObjectCount);
        Assert.Equal(2, _sync.DiagnosticCollabDocumentObjectCount);
        Assert.Same(mine, Assert.Single(Live<IGH_Param>(panel).Sources));
        Assert.True(_sync.DiagnosticIsChunkSettled(Guid.Parse(remote.OpId!)));
    }

    [Fact]
    public void ObservedOps_MoveLockAndAddObjects()
    {
        var x = Slider(_canvas);
        Start();
        // An undo record exists before the incoming ops are applied, and it is gone afterwards.
        _canvas.UndoServer.PushUndoRecord("Move", new GH_GenericObjectAction(x));
        var moved = Copy(x);
        moved.Attributes.Pivot = new PointF(30, 40);
        var locked = Copy(x);
        locked.Locked = true;
        var echo = Copy(moved);
        echo.Attributes.Pivot = new PointF(99, 99);
        var added = Panel(_sender);

        // Observed ops carry object XML. A move and a lock change apply to the existing object in
        // place.
        _sync.ApplyIncomingOp(new RtOpIn { ObjectGuid = x.InstanceGuid.ToString(), ObjectXml = GhDocumentSnapshot.SerializeObject(moved) });
        _sync.ApplyIncomingOp(new RtOpIn { ObjectGuid = x.InstanceGuid.ToString(), ObjectXml = GhDocumentSnapshot.SerializeLockedChange(locked) });
        // The local echo with pivot 99,99 is not applied, so the pivot stays at 30,40.
        _sync.ApplyIncomingOp(new RtOpIn { ObjectGuid = x.InstanceGuid.ToString(), ObjectXml = GhDocumentSnapshot.SerializeObject(echo), IsLocal = true });
        // A GUID not on the canvas makes the object get added, giving two objects.
        _sync.ApplyIncomingOp(new RtOpIn { ObjectGuid = added.InstanceGuid.ToString(), ObjectXml = GhDocumentSnapshot.SerializeObject(added) });

        Assert.Equal(new PointF(30, 40), x.Attributes.Pivot);
        Assert.True(x.Locked);
        Assert.Equal(0, _canvas.UndoServer.UndoCount);
        Assert.Equal(2, _canvas.ObjectCount);
    }

    [Fact]
    public void CommittedOps_OutOfOrderOrInvalidAreRefused()
    {
        var delete = new RtDeletePayload { TargetObjectGuid = Guid.NewGuid().ToString() };
        // Before Start, any committed op throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _sync.OnOrderedCommittedOp(Committed(1, "delete_object", delete)));

        Start();
        // Sequence 2 after a seed of 0 is a gap.
        Assert.Throws<SequenceGapException>(() => _sync.OnOrderedCommittedOp(Committed(2, "create_chunk", new RtChunkPayload())));
        // Sequence 1 is accepted for ordering, but deleting an unknown object is rejected.
        Assert.Throws<OperationRejectedException>(() => _sync.OnOrderedCommittedOp(Committed(1, "delete_object", delete)));
        Assert.Throws<NotSupportedException>(() => _sync.OnOrderedCommittedOp(Committed(1, "graph_edit", new RtGraphEdit())));
        // None of the refused ops reached the model.
        Assert.Equal(0, _sync.DiagnosticCollabDocumentObjectCount);
    }
}
