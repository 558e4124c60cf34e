/*
 * Builders for minimal CollabCore objects used by the core tests. Every call makes fresh object
 * and param ids. All objects share one materialization payload. A component's params are the slots
 * passed in, and a standalone param's param id is derived from its own object id through Pid.
 */
using CollabCore;

namespace Collab.Tests.CollabCore;

/// <summary>Small canonical objects for the core tests.</summary>
internal static class CoreFixtures
{
    private static readonly MaterializationPayload Blob = new("GHXML", "<Archive />");

    public static CollabObject Component(params ParamSlot[] slots) => new(
        ObjectId.New(), ObjectKind.Component,
        new ComponentState("type", "C", new Point2D(0, 0), slots, new Dictionary<string, string>()), Blob);

    /// <summary>
    /// Each call makes a new ParamId, so two Input(0) slots are distinct params that share an
    /// index.
    /// </summary>
    public static ParamSlot Input(int index) => new(ParamId.New(), ParamSide.Input, index);

    public static ParamSlot Output(int index) => new(ParamId.New(), ParamSide.Output, index);

    public static CollabObject Param() => new(
        ObjectId.New(), ObjectKind.StandaloneParam, new ParamState("type", "P", new Point2D(0, 0)), Blob);

    public static CollabObject Group(params ObjectId[] members) => new(
        ObjectId.New(), ObjectKind.Group, new GroupState("G", members, null), Blob);

    /// <summary>The param a standalone param owns: its own id.</summary>
    public static ParamId Pid(CollabObject param) => new(param.Id.Value);
}
