using System;
using System.Collections.Generic;

namespace BravaVex.Core.Protocol;

/// <summary>Every wire message; <see cref="MessageCodec"/> turns one into a frame and back.</summary>
public abstract record Message;

/// <summary>Client's greeting: who it is and what it runs. Answered with a welcome, or a final bye.</summary>
public sealed record HelloMessage(int ProtocolVersion, Guid ClientId, string UserName, int Color,
    string Machine, string AppVersion) : Message;

/// <summary>Other client has disconnected. Allows us to remove them from the list without snapshot refetch.</summary>
public sealed record UserLeftMessage(Guid ClientId) : Message;

/// <summary>Keepalive probe. Echoed back with <see cref="PongMessage"/>.</summary>
public sealed record PingMessage(long Nonce) : Message;

/// <summary>Reply to <see cref="PingMessage"/>.</summary>
public sealed record PongMessage(long Nonce) : Message;

/// <summary>Graceful goodbye. <paramref name="Final"/>: server should close after sending.</summary>
public sealed record ByeMessage(string Reason, bool Final) : Message;

/// <summary>Client asks "is there a session open on server X?" without joining.</summary>
public sealed record ProbeMessage(int ProtocolVersion) : Message;

/// <summary>Reply to <see cref="ProbeMessage"/>. <paramref name="RecordCount"/> is
/// authoritative count of journal records; <paramref name="Users"/> is informational.</summary>
public sealed record ProbeReplyMessage(
    int ProtocolVersion,
    Guid SessionId,
    string SessionName,
    int RecordCount,
    IReadOnlyList<UserInfo> Users) : Message;

/// <summary>Client asks the server to echo back to all.</summary>
public sealed record ChatMessage(string Text) : Message;

/// <summary>Server fans this out to everyone (including sender). <paramref name="Earlier"/>
/// marks messages replayed at join time so the UI can render them without "new" styling.</summary>
public sealed record ChatPostedMessage(Guid ClientId, string UserName, int Color,
    DateTime TimeUtc, string Text, bool Earlier) : Message;

/// <summary>Peer tells the server it joined / left / muted a voice call.</summary>
public sealed record CallStateMessage(bool InCall, bool Muted, bool NeedTicket) : Message;

/// <summary>Server's reply to <see cref="CallStateMessage"/>: a 16-byte ticket the
/// client uses for the audio path.</summary>
public sealed record CallTicketMessage(Guid Ticket) : Message;
