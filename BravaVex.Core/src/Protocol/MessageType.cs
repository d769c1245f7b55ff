/*
 * Byte codes naming each protocol message; Hello is 1, and each later member counts up by one.
 */
namespace BravaVex.Core.Protocol;

public enum MessageType : byte
{
    Hello = 1, Welcome, Snapshot, Propose, Changes, Rejected,
    Presence, PresenceUpdate, UserJoined, UserLeft, Ping, Pong, Bye,
    Probe, ProbeReply, Chat, ChatPosted, CallState, CallTicket, CallMembers,
    VoiceHello, VoiceFrame, VoicePosted,
}
