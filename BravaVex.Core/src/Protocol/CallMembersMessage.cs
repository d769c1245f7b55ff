namespace BravaVex.Core.Protocol;

// One member of the adhoc participant set: who, and whether they've
// muted their own voice.
public sealed record CallMember(Guid ClientId, bool Muted);

// The full participant list for the peer's current adhoc call.
public sealed record CallMembersMessage(IReadOnlyList<CallMember> Members) : Message;
