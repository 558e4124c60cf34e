using System;

namespace CollabCore;

/// <summary>
/// Core value types (architecture spec 5.2). Immutable value semantics; equality by value so they
/// can be used freely as dictionary keys in the canonical document.
/// </summary>
public readonly record struct Point2D(double X, double Y);

/// <summary>
/// Canvas-space rectangle (architecture spec 5.1/5.2) — a POD value type with value equality so
/// it can be a field of an equality-compared record without losing structural equality.
/// Deliberately NOT <c>System.Windows.Rect</c>: that type is not a record and would silently use
/// reference equality inside an equality-compared record.
/// </summary>
public readonly record struct Rect2D(double X, double Y, double Width, double Height);

/// <summary>
/// Persistent, unique identity for a canonical model object (architecture spec 5.2 data model,
/// coordination mode 2 in 4.6). UUID-backed; <see cref="New"/> generates a fresh identity.
/// </summary>
public readonly record struct ObjectId(Guid Value)
{
    /// <summary>Generate a new unique object identity.</summary>
    public static ObjectId New() => new(Guid.NewGuid());

    /// <summary>
    /// Prints only the Guid, so ids in messages read as bare UUIDs with no type name.
    /// </summary>
    public override string ToString() => Value.ToString();
}

/// <summary>
/// Persistent identity for a single param (knob/port) owned by a canonical object. Edges
/// reference this (<c>SourceParamId</c>/<c>TargetParamId</c>, spec 5.2) — there is no separate
/// "Param" object with its own state; the param's value/kind lives in the owning object's state,
/// and the reducer resolves "which object owns this param" via the document's param index.
/// </summary>
public readonly record struct ParamId(Guid Value)
{
    /// <summary>
    /// Uses random Guids, so ids never depend on order and identical content still gets distinct
    /// params.
    /// </summary>
    public static ParamId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();
}

/// <summary>
/// UUID-backed global operation identity (spec 5.4 global identity): every operation gets a
/// documented identity, independent of the stream-layer <c>ServerSequence</c> total
/// order. Used as the reducer's dedup key (<c>HashSet&lt;OperationId&gt;</c>).
/// </summary>
public readonly record struct OperationId(Guid Value)
{
    /// <summary>
    /// Fresh for every call. ApplyLegacy relies on this, so its ops never match the applied set.
    /// </summary>
    public static OperationId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();
}
