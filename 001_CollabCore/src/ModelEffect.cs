using System.Collections.Generic;

namespace CollabCore;

/// <summary>
/// Base for the change events; each subtype carries enough state for a receiver to apply it.
/// </summary>
public abstract record ModelEffect;

public sealed record ObjectCreated(CollabObject Object) : ModelEffect;

/// <summary>
/// Objects and their Edges arrive together so a batch is rebuilt in one step.
/// </summary>
public sealed record ChunkCreated(
    IReadOnlyList<CollabObject> Objects,
    IReadOnlyList<Edge> Edges) : ModelEffect;

public sealed record ObjectModified(
    ObjectId Id,
    ObjectState NewState,
    MaterializationPayload NewBootstrap) : ModelEffect;

/// <summary>Shell derives all removed params from <paramref name="LastKnown"/>'s ownership set.
/// CollabCore does not repeat that list.</summary>
public sealed record ObjectDeleted(
    ObjectId Id,
    CollabObject LastKnown) : ModelEffect;

public sealed record EdgeConnected(Edge Edge) : ModelEffect;

public sealed record EdgeDisconnected(Edge Edge) : ModelEffect;
