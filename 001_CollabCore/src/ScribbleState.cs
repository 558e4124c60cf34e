namespace CollabCore;

// A scribble.
public sealed record ScribbleState(
    string Text,
    Rect2D Bounds
) : ObjectState;
