// Stand-in for the realtime collaboration server that RealtimeSession talks to. It serves WebSocket
// connections on the loopback address given by --urls and speaks JSON as RtJson writes it. It does
// the server's work for every message the session sends, in rooms keyed by docId: presence, locks,
// snapshots and their replay, chunked uploads, and core ops validated by CollabCore's own reducer
// against the room's canonical document. Inside it, the sign-in service (GitHub OAuth) and the git
// hosting (GitHub) are plain stand-ins: every code signs in, and repositories are kept in memory.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CollabCore;
using DriftGH;

namespace RealtimeServer;

public static class RealtimeServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The server, ready to start on the addresses its arguments name.</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var server = new Server(app.Logger);
        app.UseWebSockets();
        app.Run(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await server.ServeAsync(socket, context.RequestAborted);
        });
        return app;
    }
}

internal sealed class Client(WebSocket socket)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string ClientId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Color { get; set; } = "";
    public Room? Room { get; set; }
    public List<string> Selection { get; set; } = new();
    public Dictionary<string, StringBuilder> Transfers { get; } = new();
    public Dictionary<string, string> Uploads { get; } = new();

    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    /// <summary>A client that has gone away misses the message; its own connection ends it.</summary>
    public async Task SendAsync(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), RtJson.Options);
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }
}

/// <summary>One shared document: its clients, canonical model, locks, snapshot and the core ops since it.</summary>
internal sealed class Room
{
    public List<Client> Clients { get; } = new();
    public CollabDocument Model { get; } = new();
    public CollabReducer Reducer { get; } = new();
    public int Version { get; set; }
    public string? SnapshotXml { get; set; }
    public int SnapshotVersion { get; set; }
    public long SnapshotSequence { get; set; }
    public List<RtOpIn> CommittedSinceSnapshot { get; } = new();
    public Dictionary<Guid, Client> Locks { get; } = new();

    public Task SendAllAsync(object message, Client? except = null) =>
        Task.WhenAll(Clients.Where(c => c != except).Select(c => c.SendAsync(message)));

    public RtSnapshot Snapshot() => new()
    {
        Type = "snapshot",
        DocXml = SnapshotXml,
        Version = SnapshotVersion,
        SemanticSequence = (int)SnapshotSequence,
        Locks = Locks.Select(l => new RtLockInfo
        {
            ObjectGuid = l.Key.ToString(), OwnerId = l.Value.ClientId, OwnerName = l.Value.UserName, Color = l.Value.Color,
        }).ToList(),
    };
}

/// <summary>A repository kept in memory: its files at the newest commit.</summary>
internal sealed class Repo(string owner)
{
    public string Owner { get; } = owner;
    public Dictionary<string, string> Files { get; } = new();
    public string CommitSha { get; private set; } = "";

    public void Commit(string path, string content, string message)
    {
        Files[path] = content;
        // A git commit id is the SHA-1 of a commit object naming its tree, parents, author and
        // message. This stub instead hashes the previous id together with the path, message and
        // content, and it keeps only the newest files and id, not a history of commits.
        CommitSha = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(CommitSha + path + message + content))).ToLowerInvariant();
    }
}

internal sealed class Server(ILogger log)
{
    // Messages are handled one at a time across all rooms, so every client sees one order.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, Room> _rooms = new();
    private readonly Dictionary<string, Repo> _repos = new();

    public async Task ServeAsync(WebSocket socket, CancellationToken token)
    {
        var client = new Client(socket);
        try
        {
            while (await client.ReceiveAsync(token) is { } json)
            {
                await _gate.WaitAsync(token);
                try { await HandleAsync(client, json); }
                catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException)
                {
                    log.LogWarning("Unreadable message from {Client}: {Error}", client.ClientId, e.Message);
                }
                finally { _gate.Release(); }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            await _gate.WaitAsync();
            try { await LeaveAsync(client); }
            finally { _gate.Release(); }
        }
    }

    private static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, RtJson.Options)!;

    private async Task HandleAsync(Client client, string json)
    {
        using var document = JsonDocument.Parse(json);
        var type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
        var room = client.Room;
        switch (type)
        {
            case "hello":
                await JoinAsync(client, Read<RtHello>(json));
                break;
            case "heartbeat":
                break;
            case "client_error":
                var error = Read<RtClientError>(json);
                log.LogWarning("client_error from {Client} in {Context}: {Message}", client.ClientId, error.Context, error.Message);
                break;
            case "content_chunk_begin":
                client.Transfers[Read<RtContentChunkBegin>(json).TransferId!] = new StringBuilder();
                break;
            case "content_chunk":
                var chunk = Read<RtContentChunk>(json);
                client.Transfers[chunk.TransferId!].Append(chunk.Data);
                break;
            case "content_chunk_end":
                var end = Read<RtContentChunkEnd>(json);
                client.Uploads[end.TransferId!] = client.Transfers[end.TransferId!].ToString();
                client.Transfers.Remove(end.TransferId!);
                break;
            case "op" when room is not null:
                await OpAsync(client, room, Read<RtOpOut>(json));
                break;
            case "snapshot_push" when room is not null:
                room.SnapshotXml = client.Uploads[Read<RtSnapshotPush>(json).ContentRef!];
                room.SnapshotVersion = room.Version;
                room.SnapshotSequence = room.Reducer.LastSequence;
                room.CommittedSinceSnapshot.Clear();
                break;
            case "snapshot_request" when room is not null:
                await client.SendAsync(room.Snapshot());
                break;
            case "lock_request" when room is not null:
                var wanted = Guid.Parse(Read<RtLockRequest>(json).ObjectGuid!);
                if (room.Locks.TryGetValue(wanted, out var holder) && holder != client)
                {
                    await client.SendAsync(new RtLockDenied
                    {
                        Type = "lock_denied", ObjectGuid = wanted.ToString(), OwnerId = holder.ClientId, OwnerName = holder.UserName,
                    });
                    break;
                }
                room.Locks[wanted] = client;
                await room.SendAllAsync(new RtLockGranted
                {
                    Type = "lock_granted", ObjectGuid = wanted.ToString(), OwnerId = client.ClientId, OwnerName = client.UserName, Color = client.Color,
                });
                break;
            case "lock_refresh":
                // A lock never expires here, so a refresh has nothing to extend.
                break;
            case "lock_release" when room is not null:
                var released = Guid.Parse(Read<RtLockRelease>(json).ObjectGuid!);
                if (room.Locks.TryGetValue(released, out var owner) && owner == client)
                    await ReleaseAsync(room, released, "released");
                break;
            case "set_color" when room is not null:
                client.Color = Read<RtSetColor>(json).Color ?? client.Color;
                await room.SendAllAsync(new RtPresenceColorChanged { Type = "presence_color_changed", ClientId = client.ClientId, Color = client.Color });
                break;
            case "set_display_name" when room is not null:
                var name = Read<RtSetDisplayName>(json).UserName;
                if (string.IsNullOrWhiteSpace(name))
                {
                    await client.SendAsync(new RtSetDisplayNameError { Type = "set_display_name_error", Message = "The display name can't be blank." });
                    break;
                }
                client.UserName = name.Trim();
                await room.SendAllAsync(new RtPresenceNameChanged { Type = "presence_name_changed", ClientId = client.ClientId, UserName = client.UserName });
                break;
            case "selection_changed" when room is not null:
                client.Selection = Read<RtSelectionChanged>(json).ObjectGuids ?? new List<string>();
                await room.SendAllAsync(new RtSelectionChangedIn
                {
                    Type = "selection_changed", ClientId = client.ClientId, UserName = client.UserName, Color = client.Color, ObjectGuids = client.Selection,
                }, except: client);
                break;
            // GitHub's OAuth exchange can refuse a code, and on success it answers with the
            // account's own login. Here the login reported is the UserName the client gave in
            // hello, which is empty when hello gave none or never came.
            case "auth_code":
                // The sign-in service stand-in: any code the redirect carried signs the user in.
                await client.SendAsync(string.IsNullOrEmpty(Read<RtAuthCode>(json).Code)
                    ? new RtAuthError { Type = "auth_error", Message = "No authorization code was given." }
                    : new RtAuthSuccess { Type = "auth_success", GithubLogin = client.UserName });
                break;
            case "auth_device_start":
                // The device flow's code is approved at once, as if the user entered it.
                await client.SendAsync(new RtAuthDeviceCode
                {
                    Type = "auth_device_code", UserCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
                    VerificationUri = "https://github.com/login/device", ExpiresIn = 900,
                });
                // As with the code flow, the login sent back is the hello display name and not a
                // GitHub account login.
                await client.SendAsync(new RtAuthSuccess { Type = "auth_success", GithubLogin = client.UserName });
                break;
            case "git_create_repo":
                var create = Read<RtGitCreateRepo>(json);
                var created = !_repos.ContainsKey(create.Repo!);
                if (created)
                {
                    var repo = _repos[create.Repo!] = new Repo(create.Repo!.Split('/')[0]);
                    repo.Commit(create.Path!, client.Uploads[create.ContentRef!], "Initial commit");
                }
                await client.SendAsync(new RtGitCreateRepoResult
                {
                    Type = "git_create_repo_result", Ok = created, Repo = create.Repo, Path = create.Path,
                    CommitSha = created ? _repos[create.Repo!].CommitSha : null, Error = created ? null : "The repository already exists.",
                });
                break;
            case "git_push":
                await client.SendAsync(Push(client, Read<RtGitPush>(json)));
                break;
            case "git_pull":
                var pull = Read<RtGitPull>(json);
                var found = _repos.TryGetValue(pull.Repo!, out var pulled) && pulled.Files.ContainsKey(pull.Path!);
                // The branch is always reported as main here, whereas a GitHub repository reports
                // whichever branch is its default.
                await client.SendAsync(found
                    ? new RtGitPullResult
                    {
                        Type = "git_pull_result", Ok = true, Content = pulled!.Files[pull.Path!], Branch = "main",
                        CommitSha = pulled.CommitSha, RepoOwner = pulled.Owner,
                    }
                    : new RtGitPullResult { Type = "git_pull_result", Ok = false, Error = $"{pull.Repo}/{pull.Path} was not found." });
                break;
        }
    }

    private RtGitPushResult Push(Client client, RtGitPush push)
    {
        if (!_repos.TryGetValue(push.Repo!, out var repo))
            return new RtGitPushResult { Type = "git_push_result", Ok = false, Error = $"Repository {push.Repo} was not found." };
        var content = client.Uploads[push.ContentRef!];
        var committed = !repo.Files.TryGetValue(push.Path!, out var current) || current != content;
        if (committed) repo.Commit(push.Path!, content, push.Message ?? "");
        return new RtGitPushResult
        {
            Type = "git_push_result", Ok = true, Committed = committed, CommitSha = repo.CommitSha, RepoOwner = repo.Owner,
        };
    }

    private async Task JoinAsync(Client client, RtHello hello)
    {
        client.ClientId = hello.ClientId ?? Guid.NewGuid().ToString("N");
        client.UserName = hello.UserName ?? "";
        client.Color = "#" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(client.ClientId)))[..6];
        var docId = hello.DocId ?? "";
        if (!_rooms.TryGetValue(docId, out var room)) _rooms[docId] = room = new Room();
        client.Room = room;

        // A workspace opened from git already holds the snapshot's content, so it is sent only with ops to replay.
        var sendSnapshot = room.SnapshotXml is not null && (!hello.OpenFromGit || room.CommittedSinceSnapshot.Count > 0);
        await client.SendAsync(new RtWelcome
        {
            Type = "welcome", ClientId = client.ClientId, Color = client.Color, HasSnapshot = sendSnapshot,
            SemanticSequence = (int)room.Reducer.LastSequence,
            Participants = room.Clients.Select(c => new RtParticipant
            {
                ClientId = c.ClientId, UserName = c.UserName, Color = c.Color, SelectedGuids = c.Selection,
            }).ToList(),
        });
        await room.SendAllAsync(new RtPresence { Type = "presence_join", ClientId = client.ClientId, UserName = client.UserName, Color = client.Color });
        room.Clients.Add(client);
        if (!sendSnapshot) return;

        await client.SendAsync(room.Snapshot());
        await client.SendAsync(new RtReplayBegin
        {
            Type = "replay_begin", SnapshotVersion = room.SnapshotVersion, SnapshotSemanticSequence = (int)room.SnapshotSequence, CutoffVersion = room.Version,
        });
        foreach (var op in room.CommittedSinceSnapshot) await client.SendAsync(Relayed(op, "replay_op"));
        await client.SendAsync(new RtReplayEnd { Type = "replay_end", AppliedThroughVersion = room.Version });
    }

    private static RtOpIn Relayed(RtOpIn op, string type) => new()
    {
        Type = type, OpType = op.OpType, ObjectGuid = op.ObjectGuid, ObjectXml = op.ObjectXml, AuthorId = op.AuthorId,
        Version = op.Version, PayloadJson = op.PayloadJson, OpId = op.OpId, SemanticSequence = op.SemanticSequence,
    };

    /// <summary>
    /// A core op is read into a CollabCore operation and applied by the room's reducer; one it
    /// rejects, and any op on an object another client holds locked, is answered op_rejected and
    /// not committed.
    /// </summary>
    private static async Task OpAsync(Client client, Room room, RtOpOut op)
    {
        var core = RealtimeSession.CoreOpTypes.Contains(op.OpType ?? "");
        var payloadJson = op.ContentRef is null ? op.PayloadJson : client.Uploads[op.ContentRef];
        try
        {
            var payload = core ? RealtimeDocumentSync.ToPayload(op.OpType, payloadJson) : null;
            var touched = payload switch
            {
                CreateChunkPayload chunk => chunk.Objects.Select(o => o.Id),
                ModifyObjectPayload modify => new[] { modify.TargetId },
                DeleteObjectPayload delete => new[] { delete.TargetId },
                ConnectEdgePayload connect => Owners(room, connect.Edge),
                DisconnectEdgePayload disconnect => Owners(room, disconnect.Edge),
                _ => Guid.TryParse(op.ObjectGuid, out var id) ? new[] { new ObjectId(id) } : Array.Empty<ObjectId>(),
            };
            var holder = touched.Select(id => room.Locks.GetValueOrDefault(id.Value)).FirstOrDefault(h => h is not null && h != client);
            if (holder is not null)
            {
                await client.SendAsync(new RtOpRejected
                {
                    Type = "op_rejected", ObjectGuid = op.ObjectGuid, Reason = "The object is locked by another user.",
                    OwnerId = holder.ClientId, OwnerName = holder.UserName, OpId = op.OpId,
                });
                return;
            }
            if (payload is not null)
            {
                var opId = new OperationId(Guid.TryParse(op.OpId, out var parsed) ? parsed : Guid.NewGuid());
                room.Reducer.Apply(room.Model, new Operation(opId, room.Reducer.LastSequence + 1, payload));
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            await client.SendAsync(new RtOpRejected { Type = "op_rejected", ObjectGuid = op.ObjectGuid, Reason = e.Message, OpId = op.OpId });
            return;
        }

        room.Version++;
        int? sequence = core ? (int)room.Reducer.LastSequence : null;
        await client.SendAsync(new RtOpAck { Type = "op_ack", OpId = op.OpId, OpType = op.OpType, Sequence = sequence, Version = room.Version });
        var relayed = new RtOpIn
        {
            Type = "op", OpType = op.OpType, ObjectGuid = op.ObjectGuid, ObjectXml = op.ObjectXml, AuthorId = client.ClientId,
            Version = room.Version, PayloadJson = payloadJson, OpId = op.OpId, SemanticSequence = sequence,
        };
        if (core) room.CommittedSinceSnapshot.Add(relayed);
        await room.SendAllAsync(relayed, except: client);
    }

    private static IEnumerable<ObjectId> Owners(Room room, Edge edge) =>
        new[] { room.Model.OwnerOf(edge.SourceParamId), room.Model.OwnerOf(edge.TargetParamId) }.OfType<ObjectId>();

    private static Task ReleaseAsync(Room room, Guid objectGuid, string reason)
    {
        room.Locks.Remove(objectGuid);
        return room.SendAllAsync(new RtLockReleased { Type = "lock_released", ObjectGuid = objectGuid.ToString(), Reason = reason });
    }

    private static async Task LeaveAsync(Client client)
    {
        if (client.Room is not { } room) return;
        room.Clients.Remove(client);
        foreach (var held in room.Locks.Where(l => l.Value == client).Select(l => l.Key).ToList())
            await ReleaseAsync(room, held, "disconnected");
        await room.SendAllAsync(new RtPresence { Type = "presence_leave", ClientId = client.ClientId, UserName = client.UserName, Color = client.Color });
    }
}
