/*
 * Converts test canvas objects into the wire and committed-op forms that the sync code consumes.
 * Payloads are serialized with the same JSON options that the realtime types use.
 */
using System.Text.Json;
using DriftGH;
using Grasshopper.Kernel;

namespace Collab.Tests.DriftGH;

/// <summary>Canvas objects in the wire form a client sends them in.</summary>
internal static class Wire
{
    /// <summary>
    /// Components and standalone params use different wire shapes, so the runtime type picks the
    /// converter.
    /// </summary>
    public static RtChunkObject Of(IGH_DocumentObject obj) => obj is IGH_Component component
        ? ProductionSyncTestHarness.ToComponentWire(component)
        : ProductionSyncTestHarness.ToStandaloneParamWire(obj);

    /// <summary>
    /// Wire inside a chunk payload. TargetSourceIndex is the slot in the target's source list.
    /// </summary>
    public static RtChunkEdge Edge(IGH_Param source, IGH_Param target, int index) => new()
    {
        SourceParamGuid = source.InstanceGuid.ToString(),
        TargetParamGuid = target.InstanceGuid.ToString(),
        TargetSourceIndex = index,
    };

    /// <summary>
    /// Same fields as Edge, but as the payload of a standalone connect or disconnect op.
    /// </summary>
    public static RtEdgePayload EdgePayload(IGH_Param source, IGH_Param target, int index) => new()
    {
        SourceParamGuid = source.InstanceGuid.ToString(),
        TargetParamGuid = target.InstanceGuid.ToString(),
        TargetSourceIndex = index,
    };

    /// <summary>
    /// Each call gets a fresh OpId, so replaying the same object still produces distinct ops.
    /// Setting local marks the op as this client's own.
    /// </summary>
    public static CommittedCoreOp Committed(long sequence, string opType, object payload, bool local = false) => new()
    {
        Sequence = sequence,
        OpId = Guid.NewGuid().ToString(),
        OpType = opType,
        PayloadJson = JsonSerializer.Serialize(payload, RtJson.Options),
        IsLocal = local,
    };

    /// <summary>The object as another client holds it: a copy read back from its own XML.</summary>
    public static T Copy<T>(T obj) where T : IGH_DocumentObject => (T)GhDocumentSnapshot.DeserializeObject(GhDocumentSnapshot.SerializeObject(obj));
}
