/*
 * Checks two pieces of client-side state: a per-key history of recent non-blank field values, and
 * a session status that reports ready only when the socket is open, the client is authenticated
 * and the document is ready. Each test uses a fresh GUID key so the stored history starts empty.
 */
using DriftGH;

namespace Collab.Tests.DriftGH;

public class LocalStateTests
{
    [Fact]
    public void FieldHistory_KeepsTheNewestTwelveNonBlankValues()
    {
        var key = Guid.NewGuid().ToString();
        for (var i = 0; i < 13; i++) FieldHistoryStore.Remember(key, $"v{i}");
        FieldHistoryStore.Remember(key, "  ");
        FieldHistoryStore.Remember(key, "v5");

        // Thirteen values v0 to v12 go in and the blank one is ignored. Remembering v5 again moves
        // it to the front. That leaves thirteen entries, and the cap of twelve drops the oldest,
        // v0.
        Assert.Equal(new[] { "v5", "v12", "v11", "v10", "v9", "v8", "v7", "v6", "v4", "v3", "v2", "v1" }, FieldHistoryStore.Get(key));

        FieldHistoryStore.Forget(key, "v12");

        Assert.Equal(new[] { "v5", "v11" }, FieldHistoryStore.Get(key).Take(2));
        Assert.Empty(FieldHistoryStore.Get(Guid.NewGuid().ToString()));
    }

    [Fact]
    public void LiveSessionStatus_IsReadyOnlyWithAnOpenSocketAuthenticationAndAReadyDocument()
    {
        var status = new LiveSessionStatus();
        status.Authenticated();
        Assert.False(status.IsReady(true));
        status.DocumentReady();
        Assert.True(status.IsReady(true));
        Assert.False(status.IsReady(false));

        // Starting a replay clears document readiness, and Reset clears it again even after the
        // document became ready once more.
        status.BeginReplay();
        Assert.False(status.IsReady(true));
        status.DocumentReady();
        status.Reset();
        Assert.False(status.IsReady(true));
    }
}
