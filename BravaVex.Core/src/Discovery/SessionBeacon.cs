namespace BravaVex.Core.Discovery;

/// <summary>
/// One session's advertisement, as heard on the network. It carries no project or file names.
/// </summary>
/// <remarks>
/// <c>LastHeardUtc</c> is when this session was last heard, on this machine.
/// </remarks>
public sealed record SessionBeacon(
    Guid SessionId,
    string SessionName,
    string HostMachine,
    string Address,          // the host's address as it was seen on the network
    int Port,
    int MemberCount,
    DateTime LastHeardUtc);
