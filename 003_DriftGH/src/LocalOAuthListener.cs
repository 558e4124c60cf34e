using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DriftGH;

/// <summary>
/// Catches the browser's OAuth redirect on this machine's loopback address, so the sign-in code
/// reaches the plug-in without the user copying it.
/// </summary>
internal static class LocalOAuthListener
{
    /// <summary>A port free when first asked for, kept for the process so the redirect address stays the same.</summary>
    private static readonly Lazy<int> Port = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    });

    public static string RedirectUri => $"http://127.0.0.1:{Port.Value}/oauth/callback/";

    /// <summary>
    /// Listens at <see cref="RedirectUri"/> for one redirect, answers it with a short page and
    /// returns its code. Throws when the redirect carries an error or another state, and
    /// <see cref="TimeoutException"/> when none arrives in time.
    /// </summary>
    public static async Task<string> WaitForCodeAsync(string state, TimeSpan timeout, CancellationToken token)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(RedirectUri);
        listener.Start();
        try
        {
            var contextTask = listener.GetContextAsync();
            if (await Task.WhenAny(contextTask, Task.Delay(timeout, token)).ConfigureAwait(false) != contextTask)
            {
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("No OAuth redirect arrived before the timeout.");
            }

            var context = await contextTask.ConfigureAwait(false);
            var query = context.Request.QueryString;
            var error = query["error"];
            var failure = error is not null ? $"Sign-in failed: {error}"
                : query["state"] != state ? "Sign-in redirect has a state that does not match this request."
                : string.IsNullOrEmpty(query["code"]) ? "Sign-in redirect has no code."
                : null;
            var page = Encoding.UTF8.GetBytes(
                $"<html><body><p>{WebUtility.HtmlEncode(failure ?? "Signed in. You can close this window and return to Grasshopper.")}</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.StatusCode = failure is null ? 200 : 400;
            await context.Response.OutputStream.WriteAsync(page, token).ConfigureAwait(false);
            context.Response.Close();

            return failure is null ? query["code"]! : throw new InvalidOperationException(failure);
        }
        finally
        {
            listener.Stop();
        }
    }
}
