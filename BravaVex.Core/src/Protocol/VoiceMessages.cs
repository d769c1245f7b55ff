namespace BravaVex.Core.Protocol;

/// <summary>
/// Client -&gt; peer handshake on the voice connection, carrying the client's id and a ticket; only
/// frames after it can be tied to this client.
/// </summary>
public sealed record VoiceHelloMessage(Guid ClientId, Guid Ticket) : Message;

// Client -> peer: one encoded Opus frame for the current adhoc voice call.
// No ClientId — the peer already knows which connection this arrived on.
public sealed record VoiceFrameMessage(uint Seq, byte[] Data) : Message;

// Peer -> clients: what the relay actually forwards, tagged with the sender.
public sealed record VoicePostedMessage(Guid ClientId, uint Seq, byte[] Data) : Message;

// A wire message this build doesn't know how to decode, kept by its type
// byte rather than throwing.
public sealed record UnknownMessage(byte Type) : Message;
