using System.Runtime.CompilerServices;

namespace Collab.Tests.DriftGH;

internal static class TestEnvironment
{
    /// <summary>
    /// The plug-in keeps its field history and connection logs under the user's application data;
    /// the tests keep theirs in a folder of their own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryApplicationData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("collab-tests-").FullName);
}
