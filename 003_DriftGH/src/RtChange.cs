using System;
using Grasshopper.Kernel;

namespace DriftGH;

internal enum RtChangeType
{
    Added,
    Modified,
    Removed,
}

/// <summary>
/// One local graph change translated into collab-model terms: the kind of change, the
/// affected object's GUID and the document object itself.
/// </summary>
internal class RtChange
{
    public RtChangeType ChangeType { get; set; }
    public Guid ObjectGuid { get; set; }
    public IGH_DocumentObject Object { get; set; } = null!;
    public RtChange() { }
}
