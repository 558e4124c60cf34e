using System;
using System.Collections.Generic;
using System.Linq;

namespace CollabCore;

/// <summary>Opaque materialization payload. CollabCore never parses this;
/// adapters supply and interpret it.</summary>
public sealed record MaterializationPayload(string Format, string Blob);

/// <summary>
/// OwnedParams only reports slots when Kind and the State type agree; a mismatched pair yields the
/// empty set.
/// </summary>
public sealed record CollabObject(
    ObjectId Id,
    ObjectKind Kind,
    ObjectState State,
    MaterializationPayload Bootstrap)
{
    /// <summary>Ownership invariant 3: ∀ params p with owner o, p ∈ ownedParams(o).
    /// Returns the set of parameter slots owned by this object.</summary>
    public IReadOnlySet<ParamId> OwnedParams => Kind switch
    {
        ObjectKind.Component when State is ComponentState cs =>
            cs.Params.Select(p => p.Id).ToHashSet(),
        ObjectKind.Cluster when State is ClusterState cl =>
            (cl.Params ?? Array.Empty<ParamSlot>()).Select(p => p.Id).ToHashSet(),
        ObjectKind.StandaloneParam =>
            // A standalone param is its own owner; its "owned param" is the id itself.
            new HashSet<ParamId> { new ParamId(Id.Value) },
        _ => EmptyParamSet
    };

    /// <summary>
    /// Shared across all objects for kinds that own no slots, so it must never be mutated.
    /// </summary>
    private static readonly HashSet<ParamId> EmptyParamSet = new();
}
