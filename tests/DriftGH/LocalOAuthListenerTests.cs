/*
 * Tests the loopback listener that receives an OAuth redirect. A plain HttpClient plays the
 * browser and sends a request to the redirect URI with a query string. The listener returns the
 * code only when the state matches the expected value. It throws for a state mismatch, for an
 * error redirect, and when no request arrives before the timeout.
 */
using DriftGH;

namespace Collab.Tests.DriftGH;

public class LocalOAuthListenerTests
{
    private static readonly HttpClient Browser = new();

    private static async Task<string> Redirect(string query)
    {
        // The wait is started before the request is sent and awaited only afterwards, so the
        // redirect has a listener to reach.
        var wait = LocalOAuthListener.WaitForCodeAsync("expected", TimeSpan.FromSeconds(10), CancellationToken.None);
        using var response = await Browser.GetAsync(LocalOAuthListener.RedirectUri + query);
        return await wait;
    }

    [Fact]
    public async Task WaitForCode_ReturnsTheCodeOfTheMatchingRedirect()
    {
        Assert.StartsWith("http://127.0.0.1:", LocalOAuthListener.RedirectUri);
        Assert.Equal("abc", await Redirect("?code=abc&state=expected"));
    }

    [Fact]
    public async Task WaitForCode_ThrowsOnAnErrorAWrongStateOrTimeout()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => Redirect("?code=abc&state=other"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Redirect("?error=access_denied&state=expected"));
        // No request is sent here, so the 100 ms limit runs out and TimeoutException is thrown.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            LocalOAuthListener.WaitForCodeAsync("expected", TimeSpan.FromMilliseconds(100), CancellationToken.None));
    }
}
