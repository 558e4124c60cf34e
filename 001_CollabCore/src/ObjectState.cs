namespace CollabCore;

// A slot within a component, used for dynamic parameters like in Expression or Note.
public sealed record ParamSlot(ParamId Id, ParamSide Side, int Index);

// A base record for all states that represent an object (e.g. Component, Param, Group).
public abstract record ObjectState;
