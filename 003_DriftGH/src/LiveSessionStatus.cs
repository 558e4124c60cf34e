namespace DriftGH;
#pragma warning disable CS8618 // Non-nullable field must contain a value
#pragma warning disable IDE1006 // Naming Styles
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
#pragma warning restore CS8618 // Non-nullable field must contain a value
#pragma warning restore IDE1006 // Naming Styles
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
/// <summary>LiveSessionStatus represents the state of a live collaboration session.</summary>
internal sealed class LiveSessionStatus {
    /// <summary>
    /// Socket state is not stored here; callers pass it into IsReady, so a closed socket makes
    /// IsReady false whatever these flags hold.
    /// </summary>
    private bool _authenticated;
    /// <summary>
    /// Cleared by BeginReplay, so IsReady stays false while earlier changes are replayed, even
    /// after authentication; only DocumentReady sets it back.
    /// </summary>
    private bool _documentReady;

    /// <summary>IsReady returns true if the session is ready for collaboration.</summary>
    /// <param name="socketOpen">socketOpen is true if the websocket for the collaboration server is open.</param>
    /// <returns>ready is true if the session is ready.</returns>
    public bool IsReady(bool socketOpen) => socketOpen && _authenticated && _documentReady;

    /// <summary>Reset clears the connection status.</summary>
    public void Reset() {
        // Both flags drop together, so after a reset the session needs a fresh Authenticated and
        // DocumentReady before IsReady can return true again.
        _authenticated = false;
        _documentReady = false;
    }

    /// <summary>Authenticated is called once the client confirms they are authenticated.</summary>
    public void Authenticated() => _authenticated = true;

    /// <summary>BeginReplay is called when we start replaying events.</summary>
    public void BeginReplay() => _documentReady = false;

    /// <summary>DocumentReady is called when the server is done sending messages and we are caught up.</summary>
    public void DocumentReady() => _documentReady = true;
}
