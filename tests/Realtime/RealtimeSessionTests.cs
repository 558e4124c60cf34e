/*
 * Runs clients against a real realtime server and against scripted servers. It covers presence,
 * locks, selection, snapshot upload and fetch, git repo operations, in-order delivery of committed
 * ops, and how protocol failures surface. Each exchange subscribes to the expected event before
 * the call that triggers it, so the event cannot be missed.
 */
using DriftGH;
using static Collab.Tests.Realtime.Servers;

namespace Collab.Tests.Realtime;

public class RealtimeSessionTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _server;

    public RealtimeSessionTests(ServerFixture server) => _server = server;

    /// <summary>
    /// The welcome subscription is made before connecting, because the welcome can arrive during
    /// ConnectAsync.
    /// </summary>
    private async Task<(RealtimeSession Session, RtWelcome Welcome)> JoinAsync(string user, string docId)
    {
        var session = new RealtimeSession();
        var welcome = Next<RtWelcome>(h => session.Welcome += h);
        await session.ConnectAsync(_server.Address, user, docId);
        return (session, await welcome);
    }

    [Fact]
    public async Task Exchanges_LocksPresenceSelectionSnapshotsAndGit()
    {
        var docId = Guid.NewGuid().ToString("N");
        var (a, _) = await JoinAsync("alice", docId);
        using var alice = a;
        // Alice subscribes before Bob joins so she sees his presence.
        var joined = Next<RtPresence>(h => alice.PresenceJoined += h);
        var (b, welcomeB) = await JoinAsync("bob", docId);
        using var bob = b;
        Assert.Equal(bob.ClientId, (await joined).ClientId);
        // Bob's welcome lists everyone already present, which here is only Alice.
        Assert.Equal(alice.ClientId, Assert.Single(welcomeB.Participants).ClientId);

        var objectGuid = Guid.NewGuid().ToString();
        // The grant is observed on Bob's side, so other clients learn who holds the lock.
        var granted = Next<RtLockGranted>(h => bob.LockGranted += h);
        await alice.RequestLockAsync(objectGuid);
        Assert.Equal(alice.ClientId, (await granted).OwnerId);
        // Bob's request for the same object is denied, and the denial names Alice as owner.
        var denied = Next<RtLockDenied>(h => bob.LockDenied += h);
        await bob.RequestLockAsync(objectGuid);
        Assert.Equal(alice.ClientId, (await denied).OwnerId);

        var selection = Next<RtSelectionChangedIn>(h => alice.SelectionChanged += h);
        await bob.SendSelectionAsync(new List<string> { objectGuid });
        var selected = await selection;
        Assert.Equal((bob.ClientId, "bob"), (selected.ClientId, selected.UserName));
        Assert.Equal(new[] { objectGuid }, selected.ObjectGuids);

        // A document of 250,006 characters. Its upload reports progress twice, halfway and
        // complete.
        var document = new string('x', 250_000) + "<end/>";
        var progress = new List<double>();
        alice.UploadProgress += progress.Add;
        // SnapshotReceived takes a task-returning handler, so the completion source is wrapped.
        var pushed = Next<RtSnapshot>(h => alice.SnapshotReceived += s => { h(s); return Task.CompletedTask; });
        await alice.PushSnapshotAsync(document);
        // Awaiting Alice's own snapshot response means the pushed snapshot is stored before Bob
        // asks for it.
        await alice.RequestSnapshotAsync();
        await pushed;
        var snapshot = Next<RtSnapshot>(h => bob.SnapshotReceived += s => { h(s); return Task.CompletedTask; });
        await bob.RequestSnapshotAsync();
        var requested = await snapshot;
        Assert.Equal(document, requested.DocXml);
        // The snapshot also carries current locks, here Alice's lock on the object.
        Assert.Equal(objectGuid, Assert.Single(requested.Locks).ObjectGuid);
        Assert.Equal(new[] { 0.5, 1.0 }, progress);

        var repo = $"alice/{docId}";
        var created = Next<RtGitCreateRepoResult>(h => alice.GitCreateRepoResult += h);
        await alice.CreateRepoAsync(repo, false, "main.ghx", "v1");
        Assert.True((await created).Ok);
        var unchanged = Next<RtGitPushResult>(h => alice.GitPushResult += h);
        // Pushing unchanged content makes no commit.
        await alice.PushFileAsync(repo, "main.ghx", "v1", "same");
        Assert.False((await unchanged).Committed);
        var changed = Next<RtGitPushResult>(h => alice.GitPushResult += h);
        await alice.PushFileAsync(repo, "main.ghx", "v2", "edit");
        Assert.True((await changed).Committed);
        var pulled = Next<RtGitPullResult>(h => bob.GitPullResult += r => { h(r); return Task.CompletedTask; });
        await bob.PullFileAsync(repo, "main.ghx");
        var pull = await pulled;
        // Bob pulls the latest content, the SHA of the committing push, and Alice as repo owner.
        Assert.Equal(("v2", (await changed).CommitSha, "alice"), (pull.Content, pull.CommitSha, pull.RepoOwner));
    }

    /// <summary>
    /// The sequence doubles as the op ID.
    /// </summary>
    private static CommittedCoreOp Op(long sequence) => new() { Sequence = sequence, OpId = sequence.ToString(), OpType = "create_chunk" };

    [Fact]
    public void CommittedOps_AreDeliveredInSemanticOrderAndStaleOnesDropped()
    {
        using var session = new RealtimeSession();
        var delivered = new List<long>();
        session.OrderedCommittedOpReceived += op => delivered.Add(op.Sequence);

        // Sequence 3 is buffered until 2 arrives. Then both go out in order and the repeated 2 is
        // dropped, leaving 4 as next expected.
        session.DiagnosticIngestCommittedCoreOp(Op(1));
        session.DiagnosticIngestCommittedCoreOp(Op(3));
        Assert.Equal(1, session.DiagnosticReorderBufferCount);
        session.DiagnosticIngestCommittedCoreOp(Op(2));
        session.DiagnosticIngestCommittedCoreOp(Op(2));

        Assert.Equal(new long[] { 1, 2, 3 }, delivered);
        Assert.Equal(4, session.DiagnosticNextExpectedSemanticSequence);
        Assert.Equal(0, session.DiagnosticReorderBufferCount);
    }

    [Fact]
    public async Task CoreOpWithoutSequence_IsDroppedWithAnError()
    {
        // The scripted server sends an op with no semantic sequence. The session reports an error
        // and does not deliver it.
        var (server, address) = await ScriptedAsync(
            """{"type":"welcome","clientId":"c","semanticSequence":0}""",
            """{"type":"op","opType":"create_chunk","opId":"x","version":1,"payloadJson":"{}"}""");
        await using var _ = server;
        using var session = new RealtimeSession();
        var delivered = false;
        session.OrderedCommittedOpReceived += _ => delivered = true;
        var error = Next<string>(h => session.ErrorReceived += h);

        await session.ConnectAsync(address, "alice", "doc");

        Assert.Contains("null SemanticSequence", await error);
        Assert.False(delivered);
    }

    [Fact]
    public async Task FailureWhileReplaying_DisconnectsAsReplayRecoveryRequired()
    {
        // A replay containing one op whose handler throws. The session disconnects with an
        // exception that names the op's version and type and wraps the handler's exception.
        var (server, address) = await ScriptedAsync(
            """{"type":"welcome","clientId":"c","semanticSequence":0,"hasSnapshot":true}""",
            """{"type":"replay_begin","snapshotVersion":1,"snapshotSemanticSequence":0,"cutoffVersion":2}""",
            """{"type":"replay_op","opType":"create_chunk","opId":"x","version":2,"semanticSequence":1,"payloadJson":"{}"}""");
        await using var _ = server;
        using var session = new RealtimeSession();
        session.OrderedCommittedOpReceived += _ => throw new InvalidOperationException("the canvas refused the op");
        var disconnected = Next<Exception?>(h => session.Disconnected += h);

        await session.ConnectAsync(address, "alice", "doc");

        var failure = Assert.IsType<ReplayRecoveryRequiredException>(await disconnected);
        Assert.Contains("version 2 (create_chunk)", failure.Message);
        Assert.IsType<InvalidOperationException>(failure.InnerException);
    }
}
