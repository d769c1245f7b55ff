using System;
using System.Collections.Generic;

namespace BravaVex.Core.Protocol;

/// <summary>
/// Server → joining client. Session identity, the seq the snapshot is current
/// for, the expected record count and the current users.
/// </summary>
public sealed record WelcomeMessage(
    Guid SessionId,
    string SessionName,
    long Seq,
    int RecordCount,
    IReadOnlyList<UserInfo> Users
) : Message;

/// <summary>
/// Server → joiner, paginated snapshot of the session's records.
/// <paramref name="IsLast" /> marks the final chunk.
/// </summary>
public sealed record SnapshotMessage(
    long Seq,
    bool IsLast,
    IReadOnlyList<Change> Records
) : Message;

/// <summary>
/// Client → server proposal. <paramref name="Changes" /> is one unit even when
/// it spans many records.
/// </summary>
public sealed record ProposeMessage(
    IReadOnlyList<Change> Changes
) : Message;

/// <summary>
/// Server → client: authoritative change broadcast (own and others' edits).
/// </summary>
public sealed record ChangesMessage(
    IReadOnlyList<Change> Changes
) : Message;

/// <summary>
/// Server → proposing client: the proposal identified by
/// <paramref name="ClientOpId" /> was rejected. <paramref name="Current" />
/// (when present) is the record's current state at the server.
/// </summary>
public sealed record RejectedMessage(
    long ClientOpId,
    RecordKey Key,
    RejectReason Reason,
    string? Detail,
    Change? Current
) : Message;

/// <summary>
/// Client → server presence: selection, camera, activity and the followed
/// client.
/// </summary>
public sealed record PresenceMessage(
    IReadOnlyList<Guid> Selection,
    CameraInfo? Camera,
    string? Activity,
    Guid Following = default
) : Message;

/// <summary>
/// Server → client: presence of the client identified by
/// <paramref name="ClientId" />.
/// </summary>
public sealed record PresenceUpdateMessage(
    Guid ClientId,
    IReadOnlyList<Guid> Selection,
    CameraInfo? Camera,
    string? Activity,
    Guid Following = default
) : Message;

/// <summary>
/// Server → peers: a participant has entered the session. Carries the roster
/// entry for display.
/// </summary>
public sealed record UserJoinedMessage(
    UserInfo User
) : Message;
