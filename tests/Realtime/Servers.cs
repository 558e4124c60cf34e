/*
 * Provides a real realtime server per test class, and scripted servers that send fixed frames to
 * any client. Both listen on a free loopback port. Next turns a single event raise into an
 * awaitable task with a timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using RealtimeServer;

namespace Collab.Tests.Realtime;

/// <summary>The server stand-in, started on a free loopback port for a test class.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync runs.
    /// </summary>
    private WebApplication? _app;

    /// <summary>
    /// WebSocket address for clients, set once the server has started.
    /// </summary>
    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var port = Servers.FreePort();
        // The server is told to listen on plain HTTP, while clients connect with the ws scheme on
        // the same port.
        _app = RealtimeServerApp.Create(new[] { "--urls", $"http://127.0.0.1:{port}" });
        await _app.StartAsync();
        Address = new Uri($"ws://127.0.0.1:{port}/");
    }

    public async Task DisposeAsync() => await _app!.StopAsync();
}

internal static class Servers
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free port, which is read back and released for the
    /// server to use.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A faulty server: it answers a client's hello with the given frames, whatever they hold.</summary>
    public static async Task<(WebApplication App, Uri Address)> ScriptedAsync(params string[] frames)
    {
        var port = FreePort();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        // Every request is handled as a WebSocket. One client message, the hello, is read, then
        // every frame is sent as text.
        app.Run(async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // A single 64 KiB buffer serves every receive.
            var buffer = new byte[65536];
            await socket.ReceiveAsync(buffer, CancellationToken.None);
            foreach (var frame in frames)
                await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
            // Receives are drained until the client closes, so the connection stays open for as
            // long as the test needs it.
            while (socket.State == WebSocketState.Open && (await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
            }
        });
        await app.StartAsync();
        return (app, new Uri($"ws://127.0.0.1:{port}/"));
    }

    /// <summary>The next value an event hands its handlers.</summary>
    public static Task<T> Next<T>(Action<Action<T>> subscribe)
    {
        // Continuations run asynchronously, so awaiting code does not run inside the event raiser.
        // TrySetResult makes later raises harmless.
        var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(value => next.TrySetResult(value));
        // The 15-second limit turns a missing event into a TimeoutException.
        return next.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
