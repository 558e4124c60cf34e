// Does the host's part, and no more: the plug-in is loaded by Grasshopper, which can't run here,
// so this program calls what a tester calls from the host's script console.
using Drift.Grasshopper;

Console.Write(ChunkMaterializerHarness.RunAllScenarios());
