using System.Collections.Generic;
using System.Text.Json;

namespace DriftGH;

/// <summary>
/// Wire-format message classes for the realtime protocol. JSON keys
/// use camelCase, types use lower_snake.
///
/// Kept hand-rolled (no Newtonsoft) to match the plugin's
/// dependency-light style. System.Text.Json is in the framework.
/// </summary>
internal static class RtJson
{
    /// <summary>
    /// Sent in every hello; raise it whenever a message shape in this file or in RealtimeMessages
    /// changes.
    /// </summary>
    public const int ProtocolVersion = 5;

    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

internal class RtHello
{
    /// <summary>
    /// Outbound types default their Type to the wire tag, so a new instance serializes ready to
    /// send.
    /// </summary>
    public string Type { get; set; } = "hello";
    public int ProtocolVersion { get; set; } = RtJson.ProtocolVersion;
    public string? ClientId { get; set; }
    public string? UserName { get; set; }
    public string? DocId { get; set; }
    /// <summary>When true, server sends snapshot only if there are relay ops to replay (git-sync workspace).</summary>
    public bool OpenFromGit { get; set; }
}

internal class RtHeartbeat
{
    public string Type { get; set; } = "heartbeat";
}

internal class RtSnapshotPush
{
    public string Type { get; set; } = "snapshot_push";
    public string? ContentRef { get; set; }
    /// <summary>
    /// Null is omitted from the JSON, which differs from sending version 0.
    /// </summary>
    public int? BaseVersion { get; set; }
    public int? BaseSemanticSequence { get; set; }
}

internal class RtReplayBegin
{
    /// <summary>
    /// Inbound types leave Type nullable and unset because the value is filled in from the received
    /// JSON.
    /// </summary>
    public string? Type { get; set; }
    public int SnapshotVersion { get; set; }
    public int SnapshotSemanticSequence { get; set; }
    public int CutoffVersion { get; set; }
}

internal class RtReplayEnd
{
    public string? Type { get; set; }
    public int AppliedThroughVersion { get; set; }
}

internal class RtSnapshotRequest
{
    public string Type { get; set; } = "snapshot_request";
}

internal class RtClientError
{
    public string Type { get; set; } = "client_error";
    public string? Context { get; set; }
    public string? Message { get; set; }
}

internal class RtLockRequest
{
    public string Type { get; set; } = "lock_request";
    public string? ObjectGuid { get; set; }
}

internal class RtLockRefresh
{
    public string Type { get; set; } = "lock_refresh";
    public string? ObjectGuid { get; set; }
}

internal class RtLockRelease
{
    public string Type { get; set; } = "lock_release";
    public string? ObjectGuid { get; set; }
}

internal class RtOpOut
{
    public string Type { get; set; } = "op";
    public string? OpType { get; set; }
    public string? ObjectGuid { get; set; }
    public string? ObjectXml { get; set; }
    /// <summary>
    /// Left null when the op has no base version; the options then leave it out of the JSON
    /// entirely.
    /// </summary>
    public int? BaseVersion { get; set; }
    public string? ContentRef { get; set; }
    /// <summary>
    /// An embedded JSON string that is serialized as text rather than as a nested object.
    /// </summary>
    public string? PayloadJson { get; set; }
    /// <summary>Client-generated UUID for echo skip and ack correlation.</summary>
    public string? OpId { get; set; }
}

internal class RtModifyPayload
{
    public string? TargetObjectGuid { get; set; }
    public RtChunkObject? Object { get; set; }
}

internal class RtEdgePayload
{
    public string? SourceParamGuid { get; set; }
    public string? TargetParamGuid { get; set; }
    /// <summary>
    /// Zero-based slot on the target param, so several sources on one target stay in order.
    /// </summary>
    public int TargetSourceIndex { get; set; }
}

/// <summary>
/// Chunk payload:
///   objects — every top-level IGH_DocumentObject in the chunk.
///   edges   — every connection between params, serialized as
///             (source_param_guid, target_param_guid, target_source_index).
///             A target param can have multiple sources, so the index
///             records which "source slot" on the target this connection
///             occupies. GH's InstanceGuid is preserved, so both ends
///             resolve to the same params on the receiver — no nicknames.
/// </summary>
internal class RtChunkParamSlot
{
    public string? ParamGuid { get; set; }
    public string? Side { get; set; }
    /// <summary>
    /// Position of the param within its Side; slots are listed in the order the object holds its
    /// params.
    /// </summary>
    public int Index { get; set; }
}

internal class RtChunkObject
{
    public string? ObjectGuid { get; set; }
    public string? Kind { get; set; }
    public string? GhTypeGuid { get; set; }
    public string? NickName { get; set; }
    /// <summary>
    /// The canvas position of the object, which travels with the chunk alongside its XML.
    /// </summary>
    public double PivotX { get; set; }
    public double PivotY { get; set; }
    public string? ObjectXml { get; set; }
    /// <summary>Ordered params of the object.</summary>
    public List<RtChunkParamSlot> Params { get; set; } = new();

    /// <summary>For Group kinds — member object guids.</summary>
    public List<string>? GroupMemberGuids { get; set; }
    /// <summary>For Group kinds — color string, or null when no custom tint.</summary>
    public string? GroupColor { get; set; }

    /// <summary>For Scribble — text content.</summary>
    public string? ScribbleText { get; set; }

    /// <summary>Bounding-rect dimensions.</summary>
    public double? BoundsW { get; set; }
    public double? BoundsH { get; set; }

    /// <summary>For value objects — node kind.</summary>
    public string? ValueKind { get; set; }
    /// <summary>
    /// A decimal keeps the exact numeric text through the JSON round trip, where a double could
    /// lose digits.
    /// </summary>
    public decimal? ValueNumber { get; set; }
    public bool? ValueBoolean { get; set; }
    public string? ValueText { get; set; }
}

internal class RtChunkEdge
{
    public string? SourceParamGuid { get; set; }
    public string? TargetParamGuid { get; set; }
    public int TargetSourceIndex { get; set; }
}

internal class RtChunkPayload
{
    public List<RtChunkObject> Objects { get; set; } = new();
    public List<RtChunkEdge> Edges { get; set; } = new();
}

/// <summary>Committed order-changing op mirrored from the server.</summary>
internal class CommittedCoreOp
{
    public int Version { get; set; }
    /// <summary>
    /// A long, unlike Version, which is an int.
    /// </summary>
    public long Sequence { get; set; }
    public string? OpId { get; set; }
    public string? OpType { get; set; }
    public string? PayloadJson { get; set; }
    /// <summary>
    /// Set on the client to tell its own ops from remote ones; it is not part of any received
    /// message.
    /// </summary>
    public bool IsLocal { get; set; }
}

internal class RtAuthDeviceStart
{
    public string Type { get; set; } = "auth_device_start";
}

internal class RtAuthCode
{
    public string Type { get; set; } = "auth_code";
    public string? Code { get; set; }
    public string? RedirectUri { get; set; }
    /// <summary>
    /// Sent in every auth code message, as false when the caller has not set it.
    /// </summary>
    public bool WaitForSignup { get; set; }
}

internal class RtGitPull
{
    public string Type { get; set; } = "git_pull";
    public string? Repo { get; set; }
    public string? Path { get; set; }
}

internal class RtContentChunkBegin
{
    public string Type { get; set; } = "content_chunk_begin";
    public string? TransferId { get; set; }
    /// <summary>
    /// Receivers can check TotalChunks and TotalBytes after content_chunk_end to detect a truncated
    /// transfer.
    /// </summary>
    public int TotalChunks { get; set; }
    public long TotalBytes { get; set; }
}

internal class RtContentChunk
{
    public string Type { get; set; } = "content_chunk";
    public string? TransferId { get; set; }
    /// <summary>
    /// Position of this chunk within the transfer identified by TransferId.
    /// </summary>
    public int Seq { get; set; }
    public string? Data { get; set; }
}

internal class RtContentChunkEnd
{
    public string Type { get; set; } = "content_chunk_end";
    public string? TransferId { get; set; }
}

internal class RtGitCreateRepo
{
    public string Type { get; set; } = "git_create_repo";
    public string? Repo { get; set; }
    public bool Private { get; set; }
    public string? Path { get; set; }
    public string? ContentRef { get; set; }
}

internal class RtGitPush
{
    public string Type { get; set; } = "git_push";
    public string? Repo { get; set; }
    public string? Path { get; set; }
    public string? ContentRef { get; set; }
    public string? Message { get; set; }
}

internal class RtSetColor
{
    public string Type { get; set; } = "set_color";
    public string? Color { get; set; }
}

internal class RtSetDisplayName
{
    public string Type { get; set; } = "set_display_name";
    public string? UserName { get; set; }
}

internal class RtSetDisplayNameError
{
    public string? Type { get; set; }
    public string? Message { get; set; }
}

internal class RtSelectionChanged
{
    public string Type { get; set; } = "selection_changed";
    public List<string>? ObjectGuids { get; set; }
}
