/*
 * Parameter states, each optionally holding one number, boolean or text value, as another kind of
 * object state.
 */
namespace CollabCore;

// Represents a user-controlled parameter.
public abstract record ParamValue;

public sealed record NumberValue(decimal Value) : ParamValue;
public sealed record BooleanValue(bool Value) : ParamValue;
public sealed record TextValue(string Value) : ParamValue;

/// <summary>
/// Value defaults to null, so a state can be built from type, nickname and pivot alone.
/// </summary>
public sealed record ParamState(
    string GhTypeGuid,
    string? NickName,
    Point2D Pivot,
    ParamValue? Value = null
) : ObjectState;
