/*
 * Checks that the extractor maps a canvas to model objects and edges. Each object gets a kind, a
 * state with its value, pivot or bounds, and GHXML bootstrap data. Every wire becomes an edge tied
 * to the index it holds in its target's source list. Group members that are not on the canvas are
 * counted as stale instead of kept.
 */
using System.Drawing;
using CollabCore;
using Drift.Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using static Collab.Tests.DriftGrasshopper.Canvas;

namespace Collab.Tests.DriftGrasshopper;

public class GhSemanticExtractorTests
{
    [Fact]
    public void Extract_MapsACanvasToObjectsAndEdges()
    {
        var doc = new GH_Document();
        var x = Slider(doc, 2.5m);
        var y = Slider(doc, 4m);
        var add = Addition(doc);
        add.Params.Input[0].AddSource(x);
        add.Params.Input[1].AddSource(y);
        add.Attributes.Pivot = new PointF(10, 20);
        var panel = Panel(doc, y, x);
        panel.UserText = "note";
        var toggle = Add(doc, new GH_BooleanToggle { Value = true });
        var scribble = Add(doc, new GH_Scribble { Text = "hello" });
        scribble.Attributes.Bounds = new RectangleF(1, 2, 30, 40);
        var group = Add(doc, new GH_Group { Colour = Color.FromArgb(255, 0x11, 0x22, 0x33) });
        // One group member exists and one is a random GUID, which becomes the single stale
        // reference.
        group.ObjectIDs.AddRange(new[] { x.InstanceGuid, Guid.NewGuid() });

        var (objects, edges, stale) = GhSemanticExtractor.Extract(doc.Objects.ToList());

        var byId = objects.ToDictionary(o => o.Id.Value);
        // Seven top-level objects. The component's params are listed inside its state, not as
        // separate objects.
        Assert.Equal(7, objects.Count);
        Assert.All(objects, o => Assert.Equal("GHXML", o.Bootstrap.Format));
        Assert.Equal(new NumberValue(2.5m), ((ParamState)byId[x.InstanceGuid].State).Value);
        Assert.Equal(new TextValue("note"), ((ParamState)byId[panel.InstanceGuid].State).Value);
        Assert.Equal(new BooleanValue(true), ((ParamState)byId[toggle.InstanceGuid].State).Value);
        Assert.Equal(ObjectKind.StandaloneParam, byId[toggle.InstanceGuid].Kind);

        var component = Assert.IsType<ComponentState>(byId[add.InstanceGuid].State);
        Assert.Equal(ObjectKind.Component, byId[add.InstanceGuid].Kind);
        Assert.Equal(new Point2D(10, 20), component.Pivot);
        // Inputs come before the output, each with its side and index.
        Assert.Equal(
            new[] { (ParamSide.Input, 0), (ParamSide.Input, 1), (ParamSide.Output, 0) },
            component.Params.Select(p => (p.Side, p.Index)));
        Assert.Equal(add.Params.Input[1].InstanceGuid, component.Params[1].Id.Value);

        Assert.Equal(new ScribbleState("hello", new Rect2D(1, 2, 30, 40)), byId[scribble.InstanceGuid].State);
        var groupState = Assert.IsType<GroupState>(byId[group.InstanceGuid].State);
        Assert.Equal(new[] { new ObjectId(x.InstanceGuid) }, groupState.MemberIds);
        // The colour is written as six hex digits, with alpha left out.
        Assert.Equal("#112233", groupState.Color);
        Assert.Equal(1, stale);

        // The panel received y first and x second, hence indices 0 and 1. Compared as sets, so
        // edge order does not matter.
        Assert.Equal(new[]
        {
            new Edge(new ParamId(x.InstanceGuid), new ParamId(add.Params.Input[0].InstanceGuid), 0),
            new Edge(new ParamId(y.InstanceGuid), new ParamId(add.Params.Input[1].InstanceGuid), 0),
            new Edge(new ParamId(y.InstanceGuid), new ParamId(panel.InstanceGuid), 0),
            new Edge(new ParamId(x.InstanceGuid), new ParamId(panel.InstanceGuid), 1),
        }.ToHashSet(), edges.ToHashSet());
    }
}
