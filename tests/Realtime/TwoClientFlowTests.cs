/*
 * Runs two authenticated sessions on one document through the production test harness. Alice sends
 * chunks and Bob's session is bound to a canvas. The test checks that Bob's canvas ends up with
 * the right objects and wires, and that a chunk rejected for a missing source never appears.
 */
using DriftGH;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Collab.Tests.Realtime;

public class TwoClientFlowTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _server;

    public TwoClientFlowTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Finds the space- or newline-separated token "name=value" in a harness log and returns its
    /// value. First throws if the name is absent.
    /// </summary>
    private static string Logged(string log, string name) =>
        log.Split(' ', '\n').First(part => part.StartsWith(name + "=")).Split('=')[1].Trim();

    [Fact]
    public void ClientBReceivesWhatClientASends()
    {
        // Walks up from the output directory until the solution file is found, then puts the stub
        // browser folder first on PATH, unless it is already there.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Collab.slnx"))) root = Path.GetDirectoryName(root)!;
        var browser = Path.Combine(root, "stubs", "browser");
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(browser))
            Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var docId = Guid.NewGuid().ToString("N");

        Assert.StartsWith("AUTH_SUCCESS", ProductionSyncTestHarness.ConnectAndAuthenticate(_server.Address.ToString(), "alice", docId, 20, out var a));
        Assert.StartsWith("AUTH_SUCCESS", ProductionSyncTestHarness.ConnectAndAuthenticate(_server.Address.ToString(), "bob", docId, 20, out var b));
        using var clientA = (RealtimeSession)a;
        using var clientB = (RealtimeSession)b;
        // Subscribed before sending, because the consumer chunk is rejected while it is being
        // sent.
        var rejected = Servers.Next<RtOpRejected>(h => clientA.OpRejected += h);
        // An active canvas with an empty document is set before Bob's receiver is bound.
        Instances.ActiveCanvas = new GH_Canvas { Document = new GH_Document() };
        var canvas = ProductionSyncTestHarness.BindReceiver(b, out var sync);

        var scenario = ProductionSyncTestHarness.SendScenario1Chunk(a);
        var consumer = ProductionSyncTestHarness.SendCrossChunkConsumer(a, out var sliderGuid, out var panelGuid);
        // The consumer refers to a slider that has not been sent yet, so its rejection names that
        // slider.
        Assert.Contains(sliderGuid, rejected.Result.Reason);
        var source = ProductionSyncTestHarness.SendCrossChunkSource(a, sliderGuid);
        // Polls for up to 100 × 100 ms, or ten seconds, until Bob's canvas holds five objects.
        for (var i = 0; i < 100 && canvas.ObjectCount < 5; i++) Thread.Sleep(100);

        Assert.All(new[] { scenario, consumer, source }, log => Assert.Contains("OK:", log));
        Assert.False(clientA.HasPendingLocalOperations);
        Assert.Equal(5, canvas.ObjectCount);
        // The rejected consumer's panel never reaches Bob, while the later source slider does.
        Assert.Null(canvas.FindObject(Guid.Parse(panelGuid), true));
        IGH_Param Live(string name) => (IGH_Param)canvas.FindObject(Guid.Parse(Logged(scenario, name)), false)!;
        Assert.Equal(new[] { Live("sliderX") }, Live("addA").Sources);
        Assert.Equal(new[] { Live("sliderY") }, Live("addB").Sources);
        Assert.Equal(new[] { Live("sliderY"), Live("sliderX") }, Live("panel").Sources);
        Assert.NotNull(canvas.FindObject(Guid.Parse(sliderGuid), true));
        Assert.Equal(0, ProductionSyncTestHarness.DiagnosticPendingEdgeCount(sync));
        Assert.Equal(5, ProductionSyncTestHarness.DiagnosticCollabDocumentObjectCount(sync));
    }
}
