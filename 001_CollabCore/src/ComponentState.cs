using System.Collections.Generic;

namespace CollabCore;

// Represents a state for a component (an operation, like Line or Polygon).
public sealed record ComponentState(
    string GhTypeGuid,
    string NickName,
    Point2D Pivot,

    // A ordered list of params, e.g.
    // - In Line, contains [Start, End]*
    // - In Note, contains param like [Number, Text]*
    // - In Expression, contains [input, output, exp]*
    IReadOnlyList<ParamSlot> Params,

    // Custom properties like {"IconDisplay": "1"...}.
    IReadOnlyDictionary<string, string> Properties
) : ObjectState;
