// Does the host's part, and no more: the plug-in is loaded by Grasshopper, which can't run here,
// so this program loads the plug-in's info as the host does and calls what a tester calls from
// the host's script console.
using Drift.Grasshopper;
using DriftGH;

var info = new DriftGHInfo();
Console.WriteLine($"Loaded plug-in {info.Name} {info.AssemblyVersion}: {info.Description}");
Console.WriteLine();
Console.Write(ChunkMaterializerHarness.RunAllScenarios());
