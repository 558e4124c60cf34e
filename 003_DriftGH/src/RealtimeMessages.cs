/*
 * Plain data classes for messages received from the realtime server and for nested edit payloads,
 * read and written with System.Text.Json under RtJson.Options (camelCase keys, nulls omitted when
 * writing). Most carry a Type string naming the message kind, and nothing here checks it. Guids
 * travel as strings, so parsing them is left to the consumer.
 */
using System.Collections.Generic;

namespace DriftGH;

/// <summary>
/// Keys absent from incoming JSON leave nullable properties null and int properties 0, so an
/// ExpiresIn of 0 can also mean the value was not sent.
/// </summary>
internal class RtAuthDeviceCode
{
    public string? Type { get; set; }
    public string? UserCode { get; set; }
    public string? VerificationUri { get; set; }
    public int ExpiresIn { get; set; }
}

internal class RtAuthSignupRequired
{
    public string? Type { get; set; }
    public string? SignupUrl { get; set; }
    public string? GithubLogin { get; set; }
    public int ExpiresIn { get; set; }
}

/// <summary>
/// Inputs starts as an empty list, so a missing key yields no edges, but an explicit JSON null
/// would still set it to null.
/// </summary>
internal class RtComponentWrite
{
    public bool Create { get; set; }
    public RtChunkObject? Object { get; set; }
    public List<RtChunkEdge> Inputs { get; set; } = new();
}

/// <summary>
/// Every list is pre-initialized, so a freshly built edit serializes with empty arrays instead of
/// omitting them, because only null values are skipped when writing.
/// </summary>
internal class RtGraphEdit
{
    public int BaseVersion { get; set; }
    public List<string> DependsOn { get; set; } = new();
    public List<RtComponentWrite> Writes { get; set; } = new();
    public List<string> Deletes { get; set; } = new();
}

internal class RtAuthSuccess
{
    public string? Type { get; set; }
    public string? GithubLogin { get; set; }
}

internal class RtAuthError
{
    public string? Type { get; set; }
    public string? Message { get; set; }
    public string? SignupUrl { get; set; }
}

/// <summary>
/// Ok is false when the key is absent, so a result without it reads as a failure.
/// </summary>
internal class RtGitPullResult
{
    public string? Type { get; set; }
    public bool Ok { get; set; }
    public string? Content { get; set; }
    public string? Branch { get; set; }
    public string? CommitSha { get; set; }
    public string? Error { get; set; }
    public string? RepoOwner { get; set; }
    public string? OwnerProfileUrl { get; set; }
}

/// <summary>
/// As with the pull result, a missing Committed reads as false.
/// </summary>
internal class RtGitPushResult
{
    public string? Type { get; set; }
    public bool Ok { get; set; }
    public bool Committed { get; set; }
    public string? CommitSha { get; set; }
    public string? Error { get; set; }
    public string? RepoOwner { get; set; }
    public string? OwnerProfileUrl { get; set; }
}

internal class RtGitCreateRepoResult
{
    public string? Type { get; set; }
    public bool Ok { get; set; }
    public string? Repo { get; set; }
    public string? Path { get; set; }
    public string? CommitSha { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// SelectedGuids defaults to empty, unlike ObjectGuids on RtSelectionChangedIn, which stays null
/// when its key is missing.
/// </summary>
internal class RtParticipant
{
    public string? ClientId { get; set; }
    public string? UserName { get; set; }
    public string? Color { get; set; }
    public List<string> SelectedGuids { get; set; } = new();
}

internal class RtPresenceColorChanged
{
    public string? Type { get; set; }
    public string? ClientId { get; set; }
    public string? Color { get; set; }
}

internal class RtPresenceNameChanged
{
    public string? Type { get; set; }
    public string? ClientId { get; set; }
    public string? UserName { get; set; }
}

internal class RtSelectionChangedIn
{
    public string? Type { get; set; }
    public string? ClientId { get; set; }
    public string? UserName { get; set; }
    public string? Color { get; set; }
    public List<string>? ObjectGuids { get; set; }
}

/// <summary>
/// SemanticSequence is a plain int, so a welcome without it reads as 0.
/// </summary>
internal class RtWelcome
{
    public string? Type { get; set; }
    public string? ClientId { get; set; }
    public string? Color { get; set; }
    public bool HasSnapshot { get; set; }
    public int SemanticSequence { get; set; }
    public List<RtParticipant> Participants { get; set; } = new();
}

/// <summary>
/// Entries use the same ObjectGuid, OwnerId, OwnerName and Color fields as RtLockGranted.
/// </summary>
internal class RtLockInfo
{
    public string? ObjectGuid { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public string? Color { get; set; }
}

/// <summary>Snapshot wire message: resets room state and establishes the persisted replay cutoff.</summary>
internal class RtSnapshot
{
    public string? Type { get; set; }
    public string? DocXml { get; set; }
    public int Version { get; set; }
    public int SemanticSequence { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a snapshot without a locks key yields no locks rather than
    /// null.
    /// </summary>
    public List<RtLockInfo> Locks { get; set; } = new();
}

internal class RtDeletePayload
{
    /// <summary>
    /// Holds only the guid string of the object to delete.
    /// </summary>
    public string? TargetObjectGuid { get; set; }
}

/// <summary>Op wire message with optional canonical committing identity.</summary>
internal class RtOpIn
{
    public string? Type { get; set; }
    public string? OpType { get; set; }
    public string? ObjectGuid { get; set; }
    public string? ObjectXml { get; set; }
    public string? AuthorId { get; set; }
    /// <summary>
    /// Version is non-nullable while SemanticSequence is nullable, so a missing semantic sequence
    /// stays distinguishable from 0, but a missing Version does not.
    /// </summary>
    public int Version { get; set; }
    public string? PayloadJson { get; set; }
    public string? OpId { get; set; }
    /// <summary>Assigned to semantic ops only; layout remains outside the witness total order.</summary>
    public int? SemanticSequence { get; set; }
    /// <summary>True when this op was sent by this plugin instance (echo skip).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsLocal { get; set; }
}

internal class RtLockGranted
{
    public string? Type { get; set; }
    public string? ObjectGuid { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public string? Color { get; set; }
}

internal class RtLockDenied
{
    public string? Type { get; set; }
    public string? ObjectGuid { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
}

internal class RtLockReleased
{
    public string? Type { get; set; }
    public string? ObjectGuid { get; set; }
    public string? Reason { get; set; }
}

internal class RtPresence
{
    public string? Type { get; set; }
    public string? ClientId { get; set; }
    public string? UserName { get; set; }
    public string? Color { get; set; }
}

internal class RtOpRejected
{
    public string? Type { get; set; }
    public string? ObjectGuid { get; set; }
    public string? Reason { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public string? OpId { get; set; }
}

internal class RtOpAck
{
    public string? Type { get; set; }
    public string? OpId { get; set; }
    public string? OpType { get; set; }
    /// <summary>
    /// Sequence is nullable, so an ack without it keeps null rather than 0; Version has no such
    /// distinction.
    /// </summary>
    public System.Nullable<int> Sequence { get; set; }
    public int Version { get; set; }
}

internal class RtError
{
    public string? Type { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// The only constructor requires both a message and an inner exception, which becomes
/// InnerException.
/// </summary>
internal sealed class ReplayRecoveryRequiredException : System.Exception
{
    public ReplayRecoveryRequiredException(string message, System.Exception cause) : base(message, cause) { }
}
