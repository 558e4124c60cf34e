/*
 * Supplies Grasshopper with the plug-in's identifying metadata, taking the version from the
 * compiled assembly at runtime.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace DriftGH;

public class DriftGHInfo : GH_AssemblyInfo
{
    public override string Name => "DriftGH";
    public override Bitmap? Icon => null;
    public override string Description => "Realtime collaborative editing + git version control for Grasshopper.";
    public override Guid Id => new("5bf0f820-4055-4ce1-8603-f16bf3abb809");
    public override string AuthorName => "Sam Carter";
    public override string AuthorContact => "";
    /// <summary>
    /// Follows the build's stamped version, so no hard-coded version string needs updating.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version!.ToString();
}
