/*
 * Holds a cluster's state; CollabObject.OwnedParams reads a null Params as owning no parameter
 * slots.
 */
using System.Collections.Generic;

namespace CollabCore;

public sealed record ClusterState(string NickName, Point2D Pivot, IReadOnlyList<ParamSlot>? Params = null) : ObjectState;
