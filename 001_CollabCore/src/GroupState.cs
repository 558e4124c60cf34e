using System.Collections.Generic;

namespace CollabCore;

// A group containing other object states.
public sealed record GroupState(
    string? NickName,
    IReadOnlyList<ObjectId> MemberIds,
    string? Color
) : ObjectState;
