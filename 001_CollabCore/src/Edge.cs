/*
 * Connects a source parameter to a target parameter, with TargetSourceIndex defaulting to zero.
 */
namespace CollabCore;

public sealed record Edge(ParamId SourceParamId, ParamId TargetParamId, int TargetSourceIndex = 0);
