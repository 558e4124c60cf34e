/*
 * Checks the materializer that turns collaborative model changes into canvas objects and wires.
 * Seeding checks that an existing canvas matches a model built from it. Source lists are reordered
 * to match edge indices. Edges whose source is not present yet are parked as pending and wired
 * once that source arrives in a later chunk.
 */
using CollabCore;
using Drift.Grasshopper;
using Grasshopper.Kernel;
using static Collab.Tests.DriftGrasshopper.Canvas;

namespace Collab.Tests.DriftGrasshopper;

public class ChunkMaterializerTests
{
    [Fact]
    public void Harness_RunsEveryScenarioWithoutFailure()
    {
        // The harness returns a text report. Success means the summary shows zero failures and no
        // line is tagged as failed.
        var report = ChunkMaterializerHarness.RunAllScenarios();

        Assert.Contains(" passed, 0 failed ===", report);
        Assert.DoesNotContain("[FAIL]", report);
    }

    private static CollabDocument Model(GH_Document doc)
    {
        // The third item from ExtractAll is not needed to build the model.
        var (objects, edges, _) = GhSemanticExtractor.ExtractAll(doc);
        return CollabDocumentBootstrap.Build(objects, edges);
    }

    [Fact]
    public void SeedExisting_RejectsAModelTheCanvasDoesNotMatch()
    {
        var canvas = new GH_Document();
        var add = Addition(canvas);
        var missing = new GH_Document();
        var absent = Slider(missing);
        var component = GhSemanticExtractor.ToCollabObject(add);
        // Replaces the component's params with a single new input ID that the canvas does not
        // have.
        var otherParams = ((ComponentState)component.State) with
        {
            Params = new[] { new ParamSlot(ParamId.New(), ParamSide.Input, 0) },
        };

        // The model names a slider that lives on another document, so the canvas does not match
        // it.
        Assert.Throws<MaterializationException>(() => new ChunkMaterializer(canvas).SeedExisting(
            CollabDocumentBootstrap.Build(new[] { GhSemanticExtractor.ToCollabObject(absent) }, Array.Empty<Edge>())));
        Assert.Throws<MaterializationException>(() => new ChunkMaterializer(canvas).SeedExisting(
            CollabDocumentBootstrap.Build(new[] { component with { State = otherParams } }, Array.Empty<Edge>())));

        var seeded = new ChunkMaterializer(canvas);
        seeded.SeedExisting(Model(canvas));
        // A materializer can be seeded only once.
        Assert.Throws<InvalidOperationException>(() => seeded.SeedExisting(Model(canvas)));
    }

    [Fact]
    public void ReconcileTargetSources_PutsSourcesInCanonicalOrder()
    {
        var canvas = new GH_Document();
        var x = Slider(canvas);
        var y = Slider(canvas);
        var panel = Panel(canvas, x, y);
        var m = new ChunkMaterializer(canvas);
        m.SeedExisting(Model(canvas));
        var target = new ParamId(panel.InstanceGuid);

        // An edge from an unknown source returns null and leaves the existing order, x then y,
        // untouched.
        Assert.Null(m.ReconcileTargetSources(target, new[] { new Edge(ParamId.New(), target) }));
        Assert.Equal(new[] { x, y }, panel.Sources);

        // The indices put y at 0 and x at 1. The returned owner is the panel itself, since a
        // standalone param owns its own sources.
        var owner = m.ReconcileTargetSources(target, new[]
        {
            new Edge(new ParamId(y.InstanceGuid), target, 0),
            new Edge(new ParamId(x.InstanceGuid), target, 1),
        });

        Assert.Same(panel, owner);
        Assert.Equal(new IGH_Param[] { y, x }, panel.Sources);
    }

    [Fact]
    public void UnregisterObject_DropsThePendingEdgesOfItsParams()
    {
        var scratch = new GH_Document();
        var add = GhSemanticExtractor.ToCollabObject(Addition(scratch));
        var input = ((ComponentState)add.State).Params[0].Id;
        var m = new ChunkMaterializer(new GH_Document());
        // The materializer's canvas is empty and the edge's source is a new ID, so the edge is
        // parked and the count is 1.
        m.ApplyChunkCreated(OperationId.New(), new ChunkCreated(new[] { add }, new[] { new Edge(ParamId.New(), input) }));
        Assert.Equal(1, m.PendingEdgeCount);

        // Unregistering the component drops the pending edges that target its params.
        m.UnregisterObject(add);

        Assert.Equal(0, m.PendingEdgeCount);
    }

    [Fact]
    public void ReappliedChunk_WiresItsParkedEdgeOnceTheSourceArrives()
    {
        var scratch = new GH_Document();
        var slider = GhSemanticExtractor.ToCollabObject(Slider(scratch));
        var add = GhSemanticExtractor.ToCollabObject(Addition(scratch));
        var input = ((ComponentState)add.State).Params[0].Id;
        var canvas = new GH_Document();
        var m = new ChunkMaterializer(canvas);
        var consumer = new ChunkCreated(new[] { add }, new[] { new Edge(new ParamId(slider.Id.Value), input) });
        var consumerId = OperationId.New();
        m.ApplyChunkCreated(consumerId, consumer);
        // The same chunk is applied twice under one op ID, yet only one parked edge remains. That
        // is why SourceCount ends at 1, not 2.
        m.ApplyChunkCreated(consumerId, consumer);

        m.ApplyChunkCreated(OperationId.New(), new ChunkCreated(new[] { slider }, Array.Empty<Edge>()));

        Assert.Equal(0, m.PendingEdgeCount);
        Assert.True(m.IsChunkSettled(consumerId));
        Assert.Equal(1, ((IGH_Param)canvas.FindObject(input.Value, false)!).SourceCount);
    }
}
