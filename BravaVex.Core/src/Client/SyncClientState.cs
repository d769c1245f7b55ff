using BravaVex.Core.Protocol;

namespace BravaVex.Core.Client;

/// <summary>A collaborator as this client currently knows them.</summary>
public sealed class RemoteUser
{
    public RemoteUser(UserInfo info) => Info = info;

    public UserInfo Info { get; internal set; }
    /// <summary>
    /// The default is an empty list, never null, so readers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<Guid> Selection { get; internal set; } = [];
    public CameraInfo? Camera { get; internal set; }
    public string Activity { get; internal set; } = "";
    /// <summary>
    /// Guid.Empty here presumably means not following anyone, though this code never checks that.
    /// </summary>
    public Guid Following { get; internal set; }
}

/// <summary>One line of the activity log the UI presents.</summary>
public sealed record ActivityEntry(DateTime Time, string Text, ActivityKind Kind);
