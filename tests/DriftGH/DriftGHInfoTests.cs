/*
 * Checks that the plug-in assembly exports exactly one GH_AssemblyInfo subclass. The test creates
 * it and checks its name, fixed id, no icon, and a version string equal to the assembly's own
 * version.
 */
using DriftGH;
using Grasshopper.Kernel;

namespace Collab.Tests.DriftGH;

public class DriftGHInfoTests
{
    [Fact]
    public void Host_FindsThePlugInInfoInTheAssembly()
    {
        var infoType = Assert.Single(typeof(RealtimeSession).Assembly.GetExportedTypes(), t => t.IsSubclassOf(typeof(GH_AssemblyInfo)));
        var info = (GH_AssemblyInfo)Activator.CreateInstance(infoType)!;

        Assert.Equal("DriftGH", info.Name);
        Assert.Equal(new Guid("5bf0f820-4055-4ce1-8603-f16bf3abb809"), info.Id);
        Assert.Equal(typeof(RealtimeSession).Assembly.GetName().Version!.ToString(), info.AssemblyVersion);
        Assert.Null(info.Icon);
    }
}
