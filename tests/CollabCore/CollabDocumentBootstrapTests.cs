/*
 * Tests that CollabDocumentBootstrap.Build turns a flat list of objects and edges into an indexed
 * CollabDocument. One case checks the indexes it builds: the object map, which object owns each
 * param, and the connection set. The theory starts from one valid object set each time, corrupts
 * it in one of six ways, and expects CollabInitializationException.
 */
using CollabCore;
using static Collab.Tests.CollabCore.CoreFixtures;

namespace Collab.Tests.CollabCore;

public class CollabDocumentBootstrapTests
{
    [Fact]
    public void Build_IndexesAHydratedSet()
    {
        var x = Param();
        var y = Param();
        var a = Input(0);
        var adder = Component(a, Output(0));
        var group = Group(x.Id, adder.Id);
        // The two edges feed the same input a at indexes 0 and 1.
        var edges = new[] { new Edge(Pid(x), a.Id, 0), new Edge(Pid(y), a.Id, 1) };

        var doc = CollabDocumentBootstrap.Build(new[] { group, x, y, adder }, edges);

        Assert.Equal(4, doc.Objects.Count);
        Assert.Equal(adder.Id, doc.OwnerOf(a.Id));
        // A standalone param owns the param whose id is its own object id, so the slider x owns
        // Pid(x).
        Assert.Equal(x.Id, doc.OwnerOf(Pid(x)));
        Assert.Equal(edges.ToHashSet(), doc.Connections.ToHashSet());
    }

    public static TheoryData<string> Corruptions => new()
    {
        "duplicate id", "param claimed twice", "unknown edge source", "unknown edge target", "stale group member", "index gap",
    };

    [Theory]
    [MemberData(nameof(Corruptions))]
    public void Build_RejectsAStructurallyInvalidSet(string corruption)
    {
        var x = Param();
        var a = Input(0);
        var adder = Component(a);
        var objects = new List<CollabObject> { x, adder };
        var edges = new List<Edge> { new(Pid(x), a.Id) };
        switch (corruption)
        {
            // The `with` copy keeps x's Id but changes its state, so the list holds two different
            // objects with the same id.
            case "duplicate id": objects.Add(x with { State = new ParamState("t", null, new Point2D(1, 1)) }); break;
            // A second component built on the same slot a, so one param id is claimed by two
            // owners.
            case "param claimed twice": objects.Add(Component(a)); break;
            // Index 1 follows the first edge, so only the unknown source makes this set invalid;
            // the index-gap case below skips to 2 instead.
            case "unknown edge source": edges.Add(new Edge(ParamId.New(), a.Id, 1)); break;
            case "unknown edge target": edges.Add(new Edge(Pid(x), ParamId.New())); break;
            // The group lists a fresh id that no object in the set has.
            case "stale group member": objects.Add(Group(x.Id, ObjectId.New())); break;
            case "index gap": edges.Add(new Edge(Pid(x), a.Id, 2)); break;
        }

        Assert.Throws<CollabInitializationException>(() => CollabDocumentBootstrap.Build(objects, edges));
    }
}
