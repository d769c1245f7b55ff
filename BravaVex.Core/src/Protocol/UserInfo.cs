namespace BravaVex.Core.Protocol;

// The client's self-descriptor.
public sealed record UserInfo(Guid ClientId, string Name, int Color, string Machine);
