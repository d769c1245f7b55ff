namespace BravaVex.Core.Client;

/// <summary>Joining options.</summary>
public sealed class SyncClientOptions
{
    public required string Host { get; init; }
    public int Port { get; init; } = Defaults.SessionPort;
    public required string UserName { get; init; }
    public int Color { get; init; }

    /// <summary>Identifies this client to the server.</summary>
    public Guid ClientId { get; init; } = Guid.NewGuid();
    public string Machine { get; init; } = Environment.MachineName;
    /// <summary>Carried to the server.</summary>
    public string AppVersion { get; init; } = "";
    /// <summary>
    /// Adopt is the default, so a first join takes the server's model. Seed applies only to the
    /// first join and is refused if the session already has content.
    /// </summary>
    public JoinMode Mode { get; init; } = JoinMode.Adopt;
    public bool AutoReconnect { get; init; } = true;
    /// <summary>How long the server may be silent before the session is declared gone.</summary>
    public TimeSpan ServerTimeout { get; init; } = TimeSpan.FromSeconds(20);
}
