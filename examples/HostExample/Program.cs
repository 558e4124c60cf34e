// Does the host's part, and no more: the plug-in is loaded by Grasshopper, which can't run here,
// so this program loads the plug-in's info as the host does and calls what a tester calls from
// the host's script console. Given a server address, it runs the two-client hooks against it.
using Drift.Grasshopper;
using DriftGH;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

var info = new DriftGHInfo();
Console.WriteLine($"Loaded plug-in {info.Name} {info.AssemblyVersion}: {info.Description}");
Console.WriteLine();
Console.Write(ChunkMaterializerHarness.RunAllScenarios());
if (args.Length == 0) return;

var server = args[0];
var docId = "example-" + Guid.NewGuid().ToString("N");
Console.WriteLine();
Console.WriteLine("A: " + ProductionSyncTestHarness.ConnectAndAuthenticate(server, "alice", docId, 30, out var clientA));
Console.WriteLine("B: " + ProductionSyncTestHarness.ConnectAndAuthenticate(server, "bob", docId, 30, out var clientB));

// The host opens an editor with a new document; client B receives into it.
Instances.ActiveCanvas = new GH_Canvas { Document = new GH_Document() };
var canvas = ProductionSyncTestHarness.BindReceiver(clientB, out var sync);

Console.Write(ProductionSyncTestHarness.SendScenario1Chunk(clientA));
Console.Write(ProductionSyncTestHarness.SendCrossChunkConsumer(clientA, out var sliderGuid, out _));
Console.Write(ProductionSyncTestHarness.SendCrossChunkSource(clientA, sliderGuid));

// The tester looks at B's canvas once the server has relayed what A sent.
Thread.Sleep(TimeSpan.FromSeconds(2));
Console.WriteLine();
Console.Write("B's canvas: " + ProductionSyncTestHarness.DescribeDocument(canvas));
Console.WriteLine($"pending edges={ProductionSyncTestHarness.DiagnosticPendingEdgeCount(sync)} " +
                  $"collab objects={ProductionSyncTestHarness.DiagnosticCollabDocumentObjectCount(sync)}");
(clientA as IDisposable)?.Dispose();
(clientB as IDisposable)?.Dispose();
