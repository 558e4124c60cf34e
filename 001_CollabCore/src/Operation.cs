using System;
using System.Collections.Generic;

namespace CollabCore;

/// <summary>
/// A sequenced operation: its global identity, the server's total-order sequence number and the
/// change it carries.
/// </summary>
public sealed record Operation(OperationId Id, long ServerSequence, OperationPayload Payload);

/// <summary>Base for the changes an operation can carry; the reducer switches on the subtype.</summary>
public abstract record OperationPayload;

public sealed record CreateObjectPayload(CollabObject Object) : OperationPayload;

public sealed record CreateChunkPayload(
    IReadOnlyList<CollabObject> Objects,
    IReadOnlyList<Edge> Edges) : OperationPayload;

/// <summary>
/// A null NewState keeps the current state, and a null NewBootstrap keeps the current payload.
/// </summary>
public sealed record ModifyObjectPayload(
    ObjectId TargetId,
    ObjectState? NewState,
    MaterializationPayload? NewBootstrap) : OperationPayload;

public sealed record DeleteObjectPayload(ObjectId TargetId) : OperationPayload;

public sealed record ConnectEdgePayload(Edge Edge) : OperationPayload;

public sealed record DisconnectEdgePayload(Edge Edge) : OperationPayload;

/// <summary>The op the reducer applied and the effects it produced, in order.</summary>
public sealed record ApplyResult(Operation Operation, IReadOnlyList<ModelEffect> Effects)
{
    /// <summary>The result of an op that changed nothing, such as a replayed one.</summary>
    public static ApplyResult Empty(Operation op) => new(op, Array.Empty<ModelEffect>());
}
