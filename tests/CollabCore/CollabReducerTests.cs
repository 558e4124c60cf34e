/*
 * Tests CollabReducer.Apply against a shared CollabDocument and its sequence tracking. Each test
 * feeds operations through a helper that numbers them in order. It then checks the returned
 * effects, the document's indexes and LastSequence. The tests cover dedup of a replayed op id, gap
 * detection, rejection that leaves the document unchanged, cascades from modify and delete, and
 * the legacy path that skips sequencing.
 */
using CollabCore;
using static Collab.Tests.CollabCore.CoreFixtures;

namespace Collab.Tests.CollabCore;

public class CollabReducerTests
{
    /// <summary>
    /// xUnit builds a new test-class instance for each test, so every test starts with an empty
    /// document and a reducer at sequence 0.
    /// </summary>
    private readonly CollabDocument _doc = new();
    private readonly CollabReducer _reducer = new();

    /// <summary>
    /// Numbers each op LastSequence + 1, the value the reducer accepts next. After a chunk at
    /// sequence 1, for example, the next call sends 2.
    /// </summary>
    private ApplyResult Apply(OperationPayload payload) =>
        _reducer.Apply(_doc, new Operation(OperationId.New(), _reducer.LastSequence + 1, payload));

    [Fact]
    public void Apply_RunsAChunkThenModifyConnectAndDelete()
    {
        var slider = Param();
        var a = Input(0);
        var b = Input(1);
        var adder = Component(a, b, Output(0));
        var wire = new Edge(Pid(slider), a.Id);

        var created = Apply(new CreateChunkPayload(new[] { slider, adder }, new[] { wire }));
        // A chunk yields one ChunkCreated effect, not one effect per object, and it keeps the
        // objects and edges in the order given.
        var chunk = Assert.IsType<ChunkCreated>(Assert.Single(created.Effects));
        Assert.Equal(new[] { slider, adder }, chunk.Objects);
        Assert.Equal(new[] { wire }, chunk.Edges);
        Assert.Equal(2, _doc.Objects.Count);
        Assert.Equal(adder.Id, _doc.OwnerOf(a.Id));
        Assert.Contains(wire, _doc.Connections);

        var renamed = new ParamState("type", "renamed", new Point2D(5, 5));
        var modified = Apply(new ModifyObjectPayload(slider.Id, renamed, null));
        // A null bootstrap in the payload leaves the stored Bootstrap unchanged, as the next
        // assertion shows, and the effect carries that null.
        Assert.Equal(new ObjectModified(slider.Id, renamed, null!), Assert.Single(modified.Effects));
        Assert.Equal(renamed, _doc.Objects[slider.Id].State);
        Assert.Equal(slider.Bootstrap, _doc.Objects[slider.Id].Bootstrap);

        var second = new Edge(Pid(slider), b.Id);
        Assert.Equal(new EdgeConnected(second), Assert.Single(Apply(new ConnectEdgePayload(second)).Effects));

        var deleted = Apply(new DeleteObjectPayload(slider.Id));
        // Delete reports the object with its latest state first. After it comes one
        // EdgeDisconnected for each edge from its param, compared as a set because their order is
        // not fixed.
        Assert.Equal(new ObjectDeleted(slider.Id, slider with { State = renamed }), deleted.Effects[0]);
        Assert.Equal(new[] { wire, second }.Select(e => (ModelEffect)new EdgeDisconnected(e)).ToHashSet(), deleted.Effects.Skip(1).ToHashSet());
        Assert.Empty(_doc.Connections);
        Assert.False(_doc.ContainsParam(Pid(slider)));
        // Four ops applied: chunk, modify, connect and delete.
        Assert.Equal(4, _reducer.LastSequence);
    }

    [Fact]
    public void Apply_ReplayedOpIdReturnsEmptyAndChangesNothing()
    {
        var op = new Operation(OperationId.New(), 1, new CreateObjectPayload(Param()));
        _reducer.Apply(_doc, op);

        // Same op id with a sequence that would be a gap: it is treated as a replay and returns no
        // effects instead of throwing.
        var replay = _reducer.Apply(_doc, op with { ServerSequence = 7 });

        Assert.Empty(replay.Effects);
        Assert.Single(_doc.Objects);
        Assert.Equal(1, _reducer.LastSequence);
    }

    [Fact]
    public void Apply_SequenceGapThrows()
    {
        var gap = Assert.Throws<SequenceGapException>(() =>
            _reducer.Apply(_doc, new Operation(OperationId.New(), 2, new CreateObjectPayload(Param()))));

        // A fresh reducer expects 1, so an op numbered 2 is a gap and the document stays empty.
        Assert.Equal((1L, 2L), (gap.Expected, gap.Actual));
        Assert.Empty(_doc.Objects);
    }

    [Fact]
    public void Apply_InvalidOpsAreRejectedAndLeaveTheDocumentAlone()
    {
        var existing = Param();
        var owned = Input(0);
        var holder = Component(owned);
        Apply(new CreateChunkPayload(new[] { existing, holder }, Array.Empty<Edge>()));

        // Each payload conflicts with the document: a reused object id, an already-owned param, an
        // edge with an unknown end, or a target object that does not exist.
        var invalid = new OperationPayload[]
        {
            new CreateObjectPayload(existing with { State = new ParamState("other", null, new Point2D(1, 1)) }),
            new CreateObjectPayload(Component(owned)),
            new CreateChunkPayload(new[] { Component(owned with { Index = 3 }) }, Array.Empty<Edge>()),
            new ConnectEdgePayload(new Edge(Pid(existing), ParamId.New())),
            new ConnectEdgePayload(new Edge(ParamId.New(), owned.Id)),
            new CreateChunkPayload(new[] { Param() }, new[] { new Edge(ParamId.New(), owned.Id) }),
            new DeleteObjectPayload(ObjectId.New()),
            new ModifyObjectPayload(ObjectId.New(), new ParamState("type", "renamed", new Point2D(0, 0)), null),
        };

        foreach (var payload in invalid)
        {
            // Every op reuses sequence 2. That works only because a rejected op does not advance
            // LastSequence, which stays 1 below.
            var op = new Operation(OperationId.New(), 2, payload);
            var rejected = Assert.Throws<OperationRejectedException>(() => _reducer.Apply(_doc, op));
            // The exception carries the very Operation instance that was rejected.
            Assert.Same(op, rejected.Operation);
        }

        Assert.Equal(1, _reducer.LastSequence);
        Assert.Equal(new[] { existing.Id, holder.Id }.ToHashSet(), _doc.Objects.Keys.ToHashSet());
        Assert.Equal(existing, _doc.Objects[existing.Id]);
        Assert.Empty(_doc.Connections);
    }

    [Fact]
    public void ModifyObject_DroppingParamsRemovesTheirEdges()
    {
        var source = Param();
        var kept = Input(0);
        var dropped = Input(1);
        var comp = Component(kept, dropped);
        var keptEdge = new Edge(Pid(source), kept.Id);
        var droppedEdge = new Edge(Pid(source), dropped.Id);
        Apply(new CreateChunkPayload(new[] { source, comp }, new[] { keptEdge, droppedEdge }));

        // The new component state keeps only the first slot, so its edge survives and the edge to
        // the dropped slot is removed.
        var state = (ComponentState)comp.State with { Params = new[] { kept } };
        var result = Apply(new ModifyObjectPayload(comp.Id, state, null));

        Assert.Contains(new EdgeDisconnected(droppedEdge), result.Effects);
        Assert.Equal(new[] { keptEdge }, _doc.Connections);
        Assert.False(_doc.ContainsParam(dropped.Id));
    }

    [Fact]
    public void DeleteObject_RemovesItsIdFromGroups()
    {
        var member = Param();
        var other = Param();
        var group = Group(member.Id, other.Id);
        Apply(new CreateChunkPayload(new[] { member, other, group }, Array.Empty<Edge>()));

        var result = Apply(new DeleteObjectPayload(member.Id));

        var state = Assert.IsType<GroupState>(_doc.Objects[group.Id].State);
        Assert.Equal(new[] { other.Id }, state.MemberIds);
        // Removing the member is reported as a modify of the group with a null NewBootstrap.
        Assert.Contains(result.Effects, e => e is ObjectModified m && m.Id == group.Id && m.NewBootstrap is null);
    }

    [Fact]
    public void ApplyLegacy_AppliesWithoutAdvancingTheSequence()
    {
        // ApplyLegacy takes a bare payload with no op id or sequence, and it returns the effects
        // directly. After two calls LastSequence is still 0.
        var effects = _reducer.ApplyLegacy(_doc, new CreateObjectPayload(Param()));
        _reducer.ApplyLegacy(_doc, new CreateObjectPayload(Param()));

        Assert.IsType<ObjectCreated>(Assert.Single(effects));
        Assert.Equal(2, _doc.Objects.Count);
        Assert.Equal(0, _reducer.LastSequence);
    }
}
