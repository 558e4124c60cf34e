namespace CollabCore;

/// <summary>
/// What a canonical object is. A standalone param is named StandaloneParam in the core and Param
/// by the Grasshopper adapter; both names are the same kind, and such an object owns its own id as
/// its one param.
/// </summary>
public enum ObjectKind
{
    Component,
    Cluster,
    Group,
    Scribble,
    StandaloneParam,
    Param = StandaloneParam,
    KeepOnlyParams,
    Annotation,
}

/// <summary>Which side of its owner a param slot sits on.</summary>
public enum ParamSide
{
    Input,
    Output,
}
