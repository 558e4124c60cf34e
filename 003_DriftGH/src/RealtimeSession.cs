/*
 * Keeps one WebSocket connection to a collaboration server for a single document. It serializes
 * outgoing requests as JSON text frames and turns incoming frames into typed events. ConnectAsync
 * opens the socket, sends a hello, then starts a background receive loop and a 10-second heartbeat
 * timer; DisconnectAsync tears all three down, and ConnectAsync calls it first itself. Outgoing
 * ops stay in a pending map until the server acks or rejects them, and acked local core ops and
 * broadcast remote core ops both pass through a reorder buffer that releases them strictly by
 * server-assigned semantic sequence. Large payloads first go out as a chunked upload and are then
 * referenced by transfer id, and connection milestones are appended to a per-process log file.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DriftGH;

/// <summary>
/// Instances are reused across connections: each ConnectAsync resets the client id, the pending op
/// map and the replay flags, while the reorder state is reseeded by the next Welcome or
/// replay_begin rather than by ConnectAsync.
/// </summary>
internal sealed class RealtimeSession : IDisposable
{
    /// <summary>
    /// Replaced on each ConnectAsync and nulled by DisconnectAsync; every send checks its State for
    /// Open first, so calls made while disconnected fail with InvalidOperationException instead of
    /// queueing.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _receiveLoop;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Admits one SendAsync at a time, because a WebSocket allows only a single outstanding send;
    /// the heartbeat timer, chunk uploads and callers on other threads all send through it.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Outgoing ops keyed by op id, from just before they are sent until the matching op_ack or
    /// op_rejected removes them; a failed send also removes its entry. The ack handler reads the
    /// stored op back, so an entry holds the full payload even when only a ContentRef went on the
    /// wire.
    /// </summary>
    private readonly ConcurrentDictionary<string, RtOpOut> _pendingLocalCoreOps = new();
    private static readonly object ConnectionLogLock = new();
    /// <summary>
    /// One log per process id, so separate host processes append to separate files; the static lock
    /// below only orders writers within this process.
    /// </summary>
    internal static readonly string ConnectionLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "DriftGH",
        $"realtime-{System.Diagnostics.Process.GetCurrentProcess().Id}.log");
    /// <summary>
    /// Op types routed through the reorder buffer and the ack-to-commit path; any other op type
    /// goes straight to OpReceived without ordering.
    /// </summary>
    internal static readonly HashSet<string> CoreOpTypes = new()
    {
        "create_chunk", "modify_object", "delete_object", "connect_edge", "disconnect_edge", "graph_edit"
    };

    // Reorder buffer: core ops must apply in semantic order, keyed by the
    // server-assigned semantic sequence.
    private readonly object _reorderLock = new();
    /// <summary>
    /// Sorted by sequence and holds only ops at or beyond the next expected sequence;
    /// DrainReorderBuffer removes only a run that starts exactly at that sequence.
    /// </summary>
    private readonly SortedDictionary<long, CommittedCoreOp> _reorderBuffer = new();
    /// <summary>
    /// Also backs CurrentAppliedSemanticSequence, which is this value minus one; writes happen
    /// under _reorderLock.
    /// </summary>
    private long _nextExpectedSemanticSequence = -1L; // -1 = not yet seeded (no Welcome yet)
    /// <summary>
    /// Set by replay_begin and cleared after replay_end's handlers run; while set, any exception
    /// from a dispatched frame is wrapped in ReplayRecoveryRequiredException, with _replayStep
    /// naming the last replay step started.
    /// </summary>
    private bool _receivingReplay;
    private string? _replayStep;
    /// <summary>
    /// UTC tick stamps of the last received frame and the last completed send, zero until the first
    /// one; they are read only for the age fields in the connection log.
    /// </summary>
    private long _lastReceiveTicks;
    private long _lastSendTicks;
    /// <summary>
    /// Throttles the heartbeat-sent log line to one per ten minutes; zero makes the first
    /// successful heartbeat log at once.
    /// </summary>
    private long _lastHeartbeatTraceTicks;
    /// <summary>
    /// Time at which the buffer was first left holding ops behind a gap. It survives partial drains
    /// and is cleared only when the buffer empties, so the watchdog measures how long ops have been
    /// waiting, not the time since the last progress.
    /// </summary>
    private DateTime? _reorderGapSince;
    private const int ReorderGapWatchdogMs = 15000;
    /// <summary>
    /// Limits ReorderBufferStuck to one firing per gap; it is reset together with _reorderGapSince.
    /// </summary>
    private bool _reorderGapWatchdogFired;
    /// <summary>
    /// Set by RequestResync and cleared only by ClearResyncInFlight, so the code handling
    /// ResyncRequested must clear it or every later request is refused.
    /// </summary>
    private int _resyncInFlight; // Interlocked flag: 1 while a resync is already queued.
    // Checkpoint upload: 200k-char chunks keep every frame small.
    private const int ChunkSizeChars = 200_000;

    /// <summary>
    /// Writes one log line per milestone with the socket state and how many seconds ago data last
    /// moved each way. It never throws: every failure, including an unwritable log file, is
    /// swallowed.
    /// </summary>
    internal void TraceConnection(string milestone, Exception? error = null)
    {
        try
        {
            var now = DateTime.UtcNow;
            var lastReceive = Interlocked.Read(ref _lastReceiveTicks);
            var lastSend = Interlocked.Read(ref _lastSendTicks);
            var errors = "";
            // Walks the InnerException chain so wrapped causes follow the outer one, each prefixed
            // by " | " and its type name.
            for (var current = error; current != null; current = current.InnerException)
                errors += " | " + current.GetType().Name + ": " + current.Message;
            errors = errors.Replace('\r', ' ').Replace('\n', ' ');
            // Line breaks become spaces so each entry stays on one log line, and the error text is
            // capped at 1500 characters.
            if (errors.Length > 1500) errors = errors[..1500];
            // Ages are whole seconds since the tick stamp, or -1 when nothing has been sent or
            // received on this connection yet; a receive 42.7 s ago prints rxAgeSec=42.
            var line = $"{now:O} client={ClientId ?? "-"} {milestone} socket={_socket?.State.ToString() ?? "none"} rxAgeSec={(lastReceive == 0 ? -1 : (now.Ticks - lastReceive) / TimeSpan.TicksPerSecond)} txAgeSec={(lastSend == 0 ? -1 : (now.Ticks - lastSend) / TimeSpan.TicksPerSecond)}{errors}";
            lock (ConnectionLogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConnectionLogPath)!);
                // Once the file passes 512 KiB it is copied over the single .previous file and
                // truncated, so at most the current log and one prior generation exist.
                if (File.Exists(ConnectionLogPath) && new FileInfo(ConnectionLogPath).Length > 512 * 1024)
                {
                    File.Copy(ConnectionLogPath, ConnectionLogPath + ".previous", true);
                    File.WriteAllText(ConnectionLogPath, "");
                }
                File.AppendAllText(ConnectionLogPath, line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// True while any sent op awaits its ack or rejection, including non-core ops sent through
    /// SendOpAsync.
    /// </summary>
    public bool HasPendingLocalOperations => !_pendingLocalCoreOps.IsEmpty;
    public string? ClientId { get; private set; }
    public string? UserName { get; private set; }
    public string? DocId { get; private set; }
    public Uri? ServerUri { get; private set; }
    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public int LastWelcomeSemanticSequence { get; private set; }
    /// <summary>
    /// Highest semantic sequence already delivered in order; it is -2 before a Welcome,
    /// replay_begin or first op has seeded the counter. After a Welcome with sequence 12 it reads
    /// 12, and after ops 13 and 14 drain it reads 14.
    /// </summary>
    public long CurrentAppliedSemanticSequence => Interlocked.Read(ref _nextExpectedSemanticSequence) - 1;

    public event Action<RtWelcome>? Welcome;
    /// <summary>
    /// Snapshot and repository-pull handlers return a Task that DispatchAsync awaits, so no further
    /// frame is read until such a handler finishes; the other events are invoked synchronously from
    /// the receive loop.
    /// </summary>
    public event Func<RtSnapshot, Task>? SnapshotReceived;
    public event Action<RtReplayBegin>? ReplayBegin;
    public event Action<RtReplayEnd>? ReplayEnd;
    public event Action<RtOpIn>? OpReceived;
    public event Action<RtLockGranted>? LockGranted;
    public event Action<RtLockDenied>? LockDenied;
    public event Action<RtLockReleased>? LockReleased;
    public event Action<RtOpRejected>? OpRejected;
    public event Action<RtPresence>? PresenceJoined;
    public event Action<RtPresence>? PresenceLeft;
    public event Action<string>? ErrorReceived;
    public event Action<RtAuthDeviceCode>? AuthDeviceCode;
    public event Action<RtAuthSignupRequired>? AuthSignupRequired;
    public event Action<RtAuthSuccess>? AuthSuccess;
    public event Action<RtAuthError>? AuthError;
    public event Func<RtGitPullResult, Task>? GitPullResult;
    public event Action<RtGitPushResult>? GitPushResult;
    public event Action<RtGitCreateRepoResult>? GitCreateRepoResult;
    public event Action<RtPresenceColorChanged>? PresenceColorChanged;
    public event Action<RtPresenceNameChanged>? PresenceNameChanged;
    public event Action<RtSetDisplayNameError>? SetDisplayNameError;
    public event Action<RtSelectionChangedIn>? SelectionChanged;
    // Fired once per committed core op, already deduplicated and ordered by
    // semanticSequence (see ReorderBuffer below).
    public event Action<CommittedCoreOp>? OrderedCommittedOpReceived;
    // Fired when the reorder buffer holds an op for longer than
    // ReorderGapWatchdogMs while still waiting on a missing semantic sequence.
    public event Action<string>? ReorderBufferStuck;
    /// <summary>
    /// Raised once when the receive loop ends: with null when it stopped without an error, such as
    /// through DisconnectAsync, and otherwise with the exception or remote close that ended it.
    /// </summary>
    public event Action<Exception?>? Disconnected;
    public event Action<double>? UploadProgress;
    public event Action? ResyncRequested;

    /// <summary>
    /// Returns false without raising ResyncRequested when a resync is already flagged; the
    /// compare-exchange lets only one of several concurrent callers win and raise the event.
    /// </summary>
    public bool RequestResync()
    {
        if (Interlocked.CompareExchange(ref _resyncInFlight, 1, 0) != 0) return false;
        TraceConnection("resync-requested");
        ResyncRequested?.Invoke();
        return true;
    }

    /// <summary>
    /// Lets the ResyncRequested handler, once its resync is done, allow the next RequestResync
    /// through.
    /// </summary>
    public void ClearResyncInFlight() => Interlocked.Exchange(ref _resyncInFlight, 0);

    /// <summary>
    /// Opens a fresh connection for docId after closing any previous one. The hello is sent before
    /// the receive loop starts; replies stay queued in the socket until the loop begins reading.
    /// </summary>
    public async Task ConnectAsync(Uri serverUri, string userName, string docId, bool openFromGit = false)
    {
        await DisconnectAsync().ConfigureAwait(false);
        _pendingLocalCoreOps.Clear();
        _receivingReplay = false;
        _replayStep = null;
        // A new client id is generated on every connect; it goes out in the hello and tags each
        // log line.
        ClientId = Guid.NewGuid().ToString("N");
        // An empty or whitespace name falls back to the operating-system user name.
        UserName = string.IsNullOrWhiteSpace(userName) ? Environment.UserName : userName;
        DocId = docId;
        ServerUri = serverUri;
        Interlocked.Exchange(ref _lastReceiveTicks, 0);
        Interlocked.Exchange(ref _lastSendTicks, 0);
        Interlocked.Exchange(ref _lastHeartbeatTraceTicks, 0);
        TraceConnection($"connect-start host={serverUri.Host}");

        _cts = new CancellationTokenSource();
        _socket = new ClientWebSocket();
        try
        {
            // A failed connect is logged and rethrown; the socket and token source stay assigned
            // until the next DisconnectAsync or ConnectAsync disposes them.
            await _socket.ConnectAsync(serverUri, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            TraceConnection("connect-failed", error);
            throw;
        }
        TraceConnection("socket-open");
        // Sent before the receive loop and heartbeat timer exist, so it precedes all of their
        // traffic.
        await SendAsync(new RtHello
        {
            ClientId = ClientId,
            UserName = UserName,
            DocId = DocId,
            OpenFromGit = openFromGit
        }).ConfigureAwait(false);

        // Receive loop and timer share _cts. The timer first ticks 10 s after connecting and then
        // every 10 s, and each tick both checks the reorder watchdog and sends a heartbeat.
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_cts.Token));
        _heartbeatTimer = new Timer(_ => FireAndForgetHeartbeat(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Stops the timer, cancels the receive loop and closes the socket in that order, then waits
    /// for the loop to finish before disposing. With nothing connected it only clears fields.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_socket != null) TraceConnection("disconnect-requested");
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        // Cancelling first makes the receive loop end as an intentional stop, so its finally logs
        // receive-stopped-intentionally and raises Disconnected with null.
        if (_cts != null)
        {
            try { _cts.Cancel(); } catch { }
        }
        // A normal close is tried only on a still-open socket; its failures are ignored because
        // teardown continues regardless.
        if (_socket is { State: WebSocketState.Open })
        {
            try { await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }
        if (_receiveLoop is { } loop)
        {
            // Awaiting the loop guarantees its finally block, including the Disconnected event,
            // has run before the socket is disposed and the fields are cleared.
            try { await loop.ConfigureAwait(false); } catch { }
        }
        _socket?.Dispose();
        _socket = null;
        _cts?.Dispose();
        _cts = null;
        _receiveLoop = null;
    }

    public Task RequestSnapshotAsync() => SendAsync(new RtSnapshotRequest());

    public Task ReportErrorAsync(string context, string message) => SendAsync(new RtClientError
    {
        Context = context,
        Message = message
    });

    // Upload the full XML through the dedicated chunked protocol, then reference it
    // with a ContentRef - the main push is a fixed-size ContentRef-only message.
    public async Task PushSnapshotAsync(string docXml, int? baseVersion = null, int? semanticSequence = null)
    {
        // Without an explicit sequence, the base is the applied semantic sequence floored at 0, so
        // an unseeded counter (-2) sends 0.
        var baseSemanticSequence = semanticSequence ?? (int)Math.Max(0, CurrentAppliedSemanticSequence);
        baseVersion ??= 0;
        // The XML must finish uploading before the push goes out, since the push carries only the
        // returned transfer id.
        var transferId = await UploadContentAsync(docXml).ConfigureAwait(false);
        await SendAsync(new RtSnapshotPush
        {
            ContentRef = transferId,
            BaseVersion = baseVersion,
            BaseSemanticSequence = baseSemanticSequence
        }).ConfigureAwait(false);
    }

    public Task RequestLockAsync(string objectGuid) => SendAsync(new RtLockRequest { ObjectGuid = objectGuid });
    public Task RefreshLockAsync(string objectGuid) => SendAsync(new RtLockRefresh { ObjectGuid = objectGuid });
    public Task ReleaseLockAsync(string objectGuid) => SendAsync(new RtLockRelease { ObjectGuid = objectGuid });

    /// <summary>
    /// Sends an op carrying an object GUID and XML rather than a semantic payload. When its ack
    /// arrives with a non-core type, the stored GUID and XML are raised through OpReceived flagged
    /// as local.
    /// </summary>
    public async Task SendOpAsync(string opType, string objectGuid, string objectXml, int? baseVersion = null, string? operationId = null)
    {
        var op = new RtOpOut
        {
            OpType = opType,
            ObjectGuid = objectGuid,
            ObjectXml = objectXml,
            BaseVersion = baseVersion,
            OpId = operationId ?? Guid.NewGuid().ToString()
        };
        // Registered before sending so an ack that races back through the receive loop already
        // finds the entry; it is removed again if the send throws.
        _pendingLocalCoreOps[op.OpId] = op;
        try { await SendAsync(op).ConfigureAwait(false); }
        catch { _pendingLocalCoreOps.TryRemove(op.OpId, out _); throw; }
    }

    // Sends a semantic core op (PayloadJson already a fully serialized WirePayload
    // variant). Small payloads travel inline; large ones (a full chunk create) are
    // uploaded through the chunked transfer protocol first and referenced by ContentRef.
    public Task<string> SendCreateChunkAsync(RtChunkPayload payload)
        => SendCoreOpAsync("create_chunk",
            JsonSerializer.Serialize(payload, RtJson.Options), useContentRef: true);

    public Task<string> SendModifyObjectAsync(RtModifyPayload payload, string? operationId = null)
        => SendCoreOpAsync("modify_object",
            JsonSerializer.Serialize(payload, RtJson.Options), useContentRef: false, operationId: operationId);

    public Task<string> SendDeleteObjectAsync(Guid guid)
        => SendCoreOpAsync("delete_object",
            JsonSerializer.Serialize(new RtDeletePayload { TargetObjectGuid = guid.ToString() }, RtJson.Options),
            useContentRef: false);

    public Task<string> SendConnectEdgeAsync(RtEdgePayload payload)
        => SendCoreOpAsync("connect_edge",
            JsonSerializer.Serialize(payload, RtJson.Options), useContentRef: false);

    public Task<string> SendDisconnectEdgeAsync(RtEdgePayload payload)
        => SendCoreOpAsync("disconnect_edge",
            JsonSerializer.Serialize(payload, RtJson.Options), useContentRef: false);

    // Core ops go through the reorder buffer keyed by the server-authored
    // semantic sequence (RtOpIn.SemanticSequence); observed ops pass through directly.
    private void ApplyIncomingOp(RtOpIn opIn)
    {
        // Non-core ops bypass ordering and reach OpReceived in arrival order.
        if (!CoreOpTypes.Contains(opIn.OpType))
        {
            OpReceived?.Invoke(opIn);
            return;
        }

        if (opIn.SemanticSequence == null)
        {
            // A core op without a sequence is a malformed server payload; it is dropped.
            ErrorReceived?.Invoke($"ApplyIncomingOp: CORE op '{opIn.OpType}' (opId={opIn.OpId}) arrived with a null " +
                                  $"SemanticSequence - malformed server payload for a semantic op, dropping rather than guessing.");
            return;
        }

        // Remote ops enter the same buffer as acked local ops, so both kinds come out interleaved
        // by sequence alone.
        IngestCommittedCoreOp(new CommittedCoreOp
        {
            Version = opIn.Version,
            Sequence = opIn.SemanticSequence.Value,
            OpId = opIn.OpId,
            OpType = opIn.OpType,
            PayloadJson = opIn.PayloadJson,
            IsLocal = false
        });
    }
    // Ordered-delivery reorder buffer. Every arriving core op is keyed by its
    // server-authored SemanticSequence, then drained in strict semantic-sequence order.
    private void IngestCommittedCoreOp(CommittedCoreOp op)
    {
        lock (_reorderLock)
        {
            if (_nextExpectedSemanticSequence < 0)
            {
                // Welcome normally seeds this first; fall back to the first op observed.
                _nextExpectedSemanticSequence = op.Sequence;
                ErrorReceived?.Invoke($"ReorderBuffer: _nextExpectedSemanticSequence was never seeded by Welcome - " +
                                      $"falling back to seq={op.Sequence} from the first op observed instead.");
            }
            // Sequences already passed are dropped without notice, which also discards late
            // duplicates of delivered ops.
            if (op.Sequence < _nextExpectedSemanticSequence)
            {
                // Stale op - already applied, or the snapshot/replay path already covered it.
                return;
            }

            // A second arrival with a sequence still waiting here replaces the first. Example:
            // while expecting 5, op 6 is buffered and starts the gap clock; when 5 arrives,
            // DrainReorderBuffer delivers 5 then 6, and the expected sequence becomes 7.
            _reorderBuffer[op.Sequence] = op;
            DrainReorderBuffer();
        }
    }

    private void DrainReorderBuffer()
    {
        // Handlers of OrderedCommittedOpReceived run while _reorderLock is held, so other ingests,
        // the watchdog and Welcome or replay seeding wait until they return.
        while (_reorderBuffer.TryGetValue(_nextExpectedSemanticSequence, out var head))
        {
            _reorderBuffer.Remove(_nextExpectedSemanticSequence);
            OrderedCommittedOpReceived?.Invoke(head);
            _nextExpectedSemanticSequence++;
        }

        if (_reorderBuffer.Count > 0)
        {
            // Holding ops for a sequence nothing has arrived for yet - start (or keep) the
            // stuck watchdog clock running.
            _reorderGapSince ??= DateTime.UtcNow;
        }
        else
        {
            // Buffer fully drained - no longer waiting on anything.
            _reorderGapSince = null;
            _reorderGapWatchdogFired = false;
        }
    }

    // Diagnostic hooks: drive IngestCommittedCoreOp without a live WebSocket/Welcome exchange.
    public void DiagnosticIngestCommittedCoreOp(CommittedCoreOp op) => IngestCommittedCoreOp(op);
    public int DiagnosticReorderBufferCount { get { lock (_reorderLock) return _reorderBuffer.Count; } }
    public long DiagnosticNextExpectedSemanticSequence { get { lock (_reorderLock) return _nextExpectedSemanticSequence; } }

    // Called off each heartbeat tick (FireAndForgetHeartbeat) - raises ReorderBufferStuck
    // once if the buffer has been holding ops past a missing sequence for longer than the
    // watchdog window. Only fires once per gap; DrainReorderBuffer resets it.
    private void CheckReorderGapWatchdog()
    {
        lock (_reorderLock)
        {
            if (_reorderGapWatchdogFired || _reorderGapSince == null) return;
            // Because this check runs only on heartbeat ticks, the event arrives between 15 and
            // about 25 seconds after the gap began.
            if ((DateTime.UtcNow - _reorderGapSince.Value).TotalMilliseconds < ReorderGapWatchdogMs) return;
            _reorderGapWatchdogFired = true;
            // The keys are copied out so the message lists every buffered sequence in ascending
            // order, for example waiting on 5 with [6,7,9].
            var buffered = new long[_reorderBuffer.Count];
            _reorderBuffer.Keys.CopyTo(buffered, 0);
            ReorderBufferStuck?.Invoke($"waiting on semanticSequence={_nextExpectedSemanticSequence} for over {ReorderGapWatchdogMs}ms - " +
                                       $"buffered ahead: [{string.Join(",", buffered)}]");
        }
    }

    public Task StartDeviceAuthAsync() => SendAsync(new RtAuthDeviceStart());

    /// <summary>
    /// WaitForSignup is always set, whatever the caller's state.
    /// </summary>
    public Task SendAuthCodeAsync(string code, string redirectUri)
        => SendAsync(new RtAuthCode { Code = code, RedirectUri = redirectUri, WaitForSignup = true });

    public Task PullFileAsync(string repo, string path) => SendAsync(new RtGitPull { Repo = repo, Path = path });

    // Uploads the file through the same chunked transfer protocol as snapshot pushes -
    // a large .grasshopper file must not ride in a single JSON frame.
    public async Task CreateRepoAsync(string repo, bool isPrivate, string path, string content)
    {
        var transferId = await UploadContentAsync(content).ConfigureAwait(false);
        await SendAsync(new RtGitCreateRepo { Repo = repo, Private = isPrivate, Path = path, ContentRef = transferId }).ConfigureAwait(false);
    }

    public async Task PushFileAsync(string repo, string path, string content, string message)
    {
        var transferId = await UploadContentAsync(content).ConfigureAwait(false);
        await SendAsync(new RtGitPush { Repo = repo, Path = path, ContentRef = transferId, Message = message }).ConfigureAwait(false);
    }
    // Uploads content through the chunked transfer protocol and returns the
    // transfer id to reference as ContentRef.
    private async Task<string> UploadContentAsync(string content)
    {
        // Null content is uploaded as an empty string.
        content ??= string.Empty;
        var transferId = Guid.NewGuid().ToString("N");
        // The chunk count comes from the UTF-16 length and is at least one: 450,000 characters
        // give 3 chunks, and an empty string gives 1 chunk with empty data.
        var totalChunks = Math.Max(1, (int)Math.Ceiling(content.Length / (double)ChunkSizeChars));
        // The announced size is the UTF-8 byte count, which can differ from the character count
        // used for cutting.
        var totalBytes = Encoding.UTF8.GetByteCount(content);
        await SendAsync(new RtContentChunkBegin
        {
            TransferId = transferId,
            TotalChunks = totalChunks,
            TotalBytes = totalBytes
        }).ConfigureAwait(false);
        for (var i = 0; i < totalChunks; i++)
        {
            // Chunks are cut on UTF-16 code units. A cut that would split a surrogate pair moves
            // back one unit, so the pair travels whole in the next chunk.
            var start = Cut(i * ChunkSizeChars);
            // Both ends of a chunk go through Cut, so a moved boundary is the same point for the
            // chunk ending there and the one starting there. If index 199,999 holds a high
            // surrogate, chunk 0 ends at 199,999 and chunk 1 starts there.
            var length = Cut(Math.Min(content.Length, (i + 1) * ChunkSizeChars)) - start;
            var data = length > 0 ? content.Substring(start, length) : string.Empty;
            await SendAsync(new RtContentChunk { TransferId = transferId, Seq = i, Data = data }).ConfigureAwait(false);
            // Progress is the fraction of chunks sent: with 3 chunks it reports 1/3, 2/3, then 1.
            UploadProgress?.Invoke((i + 1) / (double)totalChunks);
        }
        // One transfer's frames go out in the order begin, chunks 0 to n-1, end, though other
        // messages may be sent between them.
        await SendAsync(new RtContentChunkEnd { TransferId = transferId }).ConfigureAwait(false);
        return transferId;

        // Moves a boundary back one unit when the character before it is a high surrogate;
        // boundaries at 0 or at the end are left alone.
        int Cut(int at) => at > 0 && at < content.Length && char.IsHighSurrogate(content[at - 1]) ? at - 1 : at;
    }

    // Sends a semantic core op (PayloadJson already a fully serialized WirePayload
    // variant). Large payloads travel through the chunked upload protocol first and
    // are referenced by ContentRef.
    public async Task<string> SendCoreOpAsync(string opType, string payloadJson, bool useContentRef, string? operationId = null)
    {
        var opId = operationId ?? Guid.NewGuid().ToString();
        var op = new RtOpOut { OpType = opType, OpId = opId, PayloadJson = payloadJson };
        // The pending entry keeps the full payload JSON, because the ack handler takes the payload
        // from this entry when the op is committed locally.
        _pendingLocalCoreOps[opId] = op;

        try
        {
            var wireOp = op;
            if (useContentRef)
            {
                var transferId = await UploadContentAsync(payloadJson).ConfigureAwait(false);
                // With a ContentRef the wire op omits PayloadJson entirely, and the upload has
                // already completed before this op references it.
                wireOp = new RtOpOut { OpType = opType, OpId = opId, ContentRef = transferId };
            }

            await SendAsync(wireOp).ConfigureAwait(false);
            // The returned op id lets callers match the later ordered commit or OpRejected event
            // to this call.
            return opId;
        }
        catch
        {
            _pendingLocalCoreOps.TryRemove(opId, out _);
            throw;
        }
    }

    public Task SetColorAsync(string hexColor) => SendAsync(new RtSetColor { Color = hexColor });
    public Task SetDisplayNameAsync(string userName) => SendAsync(new RtSetDisplayName { UserName = userName });
    public Task SendSelectionAsync(List<string> objectGuids) => SendAsync(new RtSelectionChanged { ObjectGuids = objectGuids });

    /// <summary>
    /// Runs as an async void timer callback, so every failure, including a send while disconnected,
    /// is caught and logged as heartbeat-failed rather than escaping.
    /// </summary>
    private async void FireAndForgetHeartbeat()
    {
        try
        {
            // The watchdog runs before the send, so it still fires while sends are failing.
            CheckReorderGapWatchdog();
            await SendAsync(new RtHeartbeat()).ConfigureAwait(false);
            var now = DateTime.UtcNow.Ticks;
            // The first successful heartbeat after connecting is logged at once because the trace
            // stamp starts at zero; later ones are logged at most once per ten minutes.
            if (now - Interlocked.Read(ref _lastHeartbeatTraceTicks) >= 10 * 60 * TimeSpan.TicksPerSecond)
            {
                Interlocked.Exchange(ref _lastHeartbeatTraceTicks, now);
                TraceConnection("heartbeat-sent");
            }
        }
        catch (Exception error) { TraceConnection("heartbeat-failed", error); }
    }

    /// <summary>
    /// Serializes with the shared options and sends one complete text frame. The open check is
    /// repeated after the lock is taken because the socket may close or be replaced while waiting.
    /// </summary>
    private async Task SendAsync<T>(T message)
    {
        if (_socket is not { State: WebSocketState.Open })
            throw new InvalidOperationException("Realtime connection is not open.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, RtJson.Options);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_socket is not { State: WebSocketState.Open })
                throw new InvalidOperationException("Realtime connection closed before send.");
            // The session token is not passed, so cancelling the session does not interrupt a send
            // already in progress.
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            Interlocked.Exchange(ref _lastSendTicks, DateTime.UtcNow.Ticks);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // Fixed 16 KiB read buffer; larger messages are assembled from several reads into the
        // memory stream until EndOfMessage.
        var buffer = new byte[16384];
        Exception? failure = null;
        try
        {
            while (!token.IsCancellationRequested && _socket is { State: WebSocketState.Open })
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                    Interlocked.Exchange(ref _lastReceiveTicks, DateTime.UtcNow.Ticks);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame seen after cancellation counts as an intentional stop: the
                        // throw is caught by the filtered handler, and no failure is recorded.
                        token.ThrowIfCancellationRequested();
                        failure = new WebSocketException($"Server closed the connection ({(int?)result.CloseStatus}): {result.CloseStatusDescription}");
                        TraceConnection("remote-close", failure);
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Every message is decoded as UTF-8 text, whatever its message type.
                var json = Encoding.UTF8.GetString(ms.ToArray());
                // Dispatch is awaited, so frames are handled strictly one after another, and an
                // exception from it ends the loop.
                await DispatchAsync(json).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) { failure = error; }
        finally
        {
            // On any exit the heartbeat timer is disposed, the socket is aborted only when a
            // failure was recorded, and Disconnected fires once.
            TraceConnection(token.IsCancellationRequested ? "receive-stopped-intentionally" : "receive-ended", failure);
            _heartbeatTimer?.Dispose();
            if (failure != null) _socket?.Abort();
            Disconnected?.Invoke(failure);
        }
    }

    private async Task DispatchAsync(string json)
    {
        // Messages that are not valid JSON or lack a "type" field are skipped.
        string? type;
        // The frame is parsed once here only to read its type, then deserialized again below into
        // the typed message.
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("type", out var typeProperty)) return;
            type = typeProperty.GetString();
        }
        catch (JsonException)
        {
            return;
        }

        try
        {
            // Unknown types, and a type field holding null, match no case and are ignored.
            switch (type)
            {
                case "welcome":
                    TraceConnection("welcome");
                    var welcome = JsonSerializer.Deserialize<RtWelcome>(json, RtJson.Options)!;
                    LastWelcomeSemanticSequence = welcome.SemanticSequence;
                    // Every Welcome starts a fresh session: discard any leftover reorder
                    // state before seeding from this Welcome.
                    lock (_reorderLock)
                    {
                        _reorderBuffer.Clear();
                        // A Welcome with sequence 12 makes 13 the next expected sequence and
                        // discards any ops buffered before it.
                        _nextExpectedSemanticSequence = welcome.SemanticSequence + 1;
                        _reorderGapSince = null;
                        _reorderGapWatchdogFired = false;
                    }
                    Welcome?.Invoke(welcome);
                    break;
                case "snapshot":
                    // Without a subscriber the snapshot is not deserialized at all.
                    if (SnapshotReceived is { } snapshotSubscriber)
                        await snapshotSubscriber(JsonSerializer.Deserialize<RtSnapshot>(json, RtJson.Options)!).ConfigureAwait(false);
                    break;
                case "op":
                    var opIn = JsonSerializer.Deserialize<RtOpIn>(json, RtJson.Options)!;
                    ApplyIncomingOp(opIn);
                    break;
                case "replay_begin":
                    _receivingReplay = true;
                    _replayStep = "checkpoint";
                    TraceConnection("replay-begin");
                    var begin = JsonSerializer.Deserialize<RtReplayBegin>(json, RtJson.Options)!;
                    // Fresh replay - discard any reorder state left over before this
                    // history is applied, same as for Welcome above.
                    lock (_reorderLock)
                    {
                        _reorderBuffer.Clear();
                        // Replay starts right after the snapshot's sequence; the following
                        // replay_op frames go through ApplyIncomingOp exactly like live ops.
                        _nextExpectedSemanticSequence = begin.SnapshotSemanticSequence + 1;
                        _reorderGapSince = null;
                        _reorderGapWatchdogFired = false;
                    }
                    ReplayBegin?.Invoke(begin);
                    break;
                case "replay_op":
                    var replay = JsonSerializer.Deserialize<RtOpIn>(json, RtJson.Options)!;
                    // Records the version and op type so that a failure during this replay op is
                    // named in the recovery exception.
                    _replayStep = $"version {replay.Version} ({replay.OpType})";
                    ApplyIncomingOp(replay);
                    break;
                case "replay_end":
                    TraceConnection("replay-end");
                    var end = JsonSerializer.Deserialize<RtReplayEnd>(json, RtJson.Options)!;
                    ReplayEnd?.Invoke(end);
                    // The flag is cleared only after the ReplayEnd handlers return, so an
                    // exception they throw is still wrapped as a replay failure.
                    _receivingReplay = false;
                    break;
                case "op_ack":
                    // Only acks for this client's own pending ops are delivered, flagged as local.
                    var ack = JsonSerializer.Deserialize<RtOpAck>(json, RtJson.Options)!;
                    // Acks for ids not in the map are ignored, including those already removed and
                    // those from before the last ConnectAsync, which cleared the map.
                    if (_pendingLocalCoreOps.TryGetValue(ack.OpId, out var localOp))
                    {
                        // A core ack must carry a semantic sequence; without one, the thrown
                        // exception ends the receive loop and the entry stays pending.
                        if (CoreOpTypes.Contains(ack.OpType))
                            IngestCommittedCoreOp(new CommittedCoreOp
                            {
                                Version = ack.Version,
                                Sequence = ack.Sequence ?? throw new InvalidOperationException("Semantic ACK has no sequence."),
                                OpId = ack.OpId,
                                OpType = ack.OpType,
                                PayloadJson = localOp.PayloadJson,
                                IsLocal = true
                            });
                        else
                            OpReceived?.Invoke(new RtOpIn { Version = ack.Version, OpId = ack.OpId, OpType = localOp.OpType, ObjectGuid = localOp.ObjectGuid, ObjectXml = localOp.ObjectXml, IsLocal = true });
                        // Removal happens after the commit is handed on, so
                        // HasPendingLocalOperations stays true while that op's handlers run.
                        _pendingLocalCoreOps.TryRemove(ack.OpId, out _);
                    }
                    break;
                case "lock_granted":
                    LockGranted?.Invoke(JsonSerializer.Deserialize<RtLockGranted>(json, RtJson.Options)!);
                    break;
                case "lock_denied":
                    LockDenied?.Invoke(JsonSerializer.Deserialize<RtLockDenied>(json, RtJson.Options)!);
                    break;
                case "lock_released":
                    LockReleased?.Invoke(JsonSerializer.Deserialize<RtLockReleased>(json, RtJson.Options)!);
                    break;
                case "presence_join":
                    PresenceJoined?.Invoke(JsonSerializer.Deserialize<RtPresence>(json, RtJson.Options)!);
                    break;
                case "presence_leave":
                    PresenceLeft?.Invoke(JsonSerializer.Deserialize<RtPresence>(json, RtJson.Options)!);
                    break;
                case "op_rejected":
                    var rejected = JsonSerializer.Deserialize<RtOpRejected>(json, RtJson.Options)!;
                    // A rejection without an op id is still reported but clears no pending entry.
                    if (!string.IsNullOrEmpty(rejected.OpId))
                        _pendingLocalCoreOps.TryRemove(rejected.OpId, out _);
                    OpRejected?.Invoke(rejected);
                    break;
                case "error":
                    ErrorReceived?.Invoke(JsonSerializer.Deserialize<RtError>(json, RtJson.Options)!.Message);
                    break;
                case "auth_device_code":
                    AuthDeviceCode?.Invoke(JsonSerializer.Deserialize<RtAuthDeviceCode>(json, RtJson.Options)!);
                    break;
                case "auth_success":
                    TraceConnection("auth-success");
                    AuthSuccess?.Invoke(JsonSerializer.Deserialize<RtAuthSuccess>(json, RtJson.Options)!);
                    break;
                case "auth_signup_required":
                    TraceConnection("auth-waiting-for-signup");
                    AuthSignupRequired?.Invoke(JsonSerializer.Deserialize<RtAuthSignupRequired>(json, RtJson.Options)!);
                    break;
                case "auth_error":
                    TraceConnection("auth-error");
                    AuthError?.Invoke(JsonSerializer.Deserialize<RtAuthError>(json, RtJson.Options)!);
                    break;
                case "git_pull_result":
                    if (GitPullResult is { } projectSubscriber)
                        await projectSubscriber(JsonSerializer.Deserialize<RtGitPullResult>(json, RtJson.Options)!).ConfigureAwait(false);
                    break;
                case "git_push_result":
                    GitPushResult?.Invoke(JsonSerializer.Deserialize<RtGitPushResult>(json, RtJson.Options)!);
                    break;
                case "git_create_repo_result":
                    GitCreateRepoResult?.Invoke(JsonSerializer.Deserialize<RtGitCreateRepoResult>(json, RtJson.Options)!);
                    break;
                case "presence_color_changed":
                    PresenceColorChanged?.Invoke(JsonSerializer.Deserialize<RtPresenceColorChanged>(json, RtJson.Options)!);
                    break;
                case "presence_name_changed":
                    PresenceNameChanged?.Invoke(JsonSerializer.Deserialize<RtPresenceNameChanged>(json, RtJson.Options)!);
                    break;
                case "set_display_name_error":
                    SetDisplayNameError?.Invoke(JsonSerializer.Deserialize<RtSetDisplayNameError>(json, RtJson.Options)!);
                    break;
                case "selection_changed":
                    SelectionChanged?.Invoke(JsonSerializer.Deserialize<RtSelectionChangedIn>(json, RtJson.Options)!);
                    break;
            }
        }
        catch (Exception error) when (_receivingReplay && error is not ReplayRecoveryRequiredException)
        {
            // Once an attach replay starts, screen every subsequent frame. Already-typed
            // failures still propagate as their original exception.
            throw new ReplayRecoveryRequiredException(
                $"Saved collaboration edits could not be restored at {_replayStep}.",
                error);
        }
    }

    /// <summary>
    /// Blocks on DisconnectAsync and ignores its errors, then disposes the send lock; a later
    /// SendAsync fails its open check because the socket field is null.
    /// </summary>
    public void Dispose()
    {
        try { DisconnectAsync().GetAwaiter().GetResult(); } catch { }
        _sendLock.Dispose();
    }
}
