using System;
using System.Net;

namespace BravaVex.Core.Server;

/// <summary>
/// Configuration for a session server.
/// </summary>
public sealed class SessionServerOptions
{
    /// <summary>Display name advertised to clients, e.g. "Friday game".</summary>
    public string SessionName { get; init; } = "Rhino session";

    /// <summary>TCP port to listen on.</summary>
    public int Port { get; init; } = Defaults.SessionPort;

    /// <summary>If <see cref="Port"/> is taken, try this many following ports before giving up.</summary>
    public int PortAttempts { get; init; } = 10;

    /// <summary>Interface to listen on. <see cref="IPAddress.Any"/> accepts connections on every network.</summary>
    public IPAddress BindAddress { get; init; } = IPAddress.Any;

    /// <summary>Where the server keeps its copy of the session and its records. Null keeps
    /// everything in memory, which is what a throwaway session wants.</summary>
    public string StatePath { get; init; }

    /// <summary>How often that copy is rewritten while writes are coming in. A record gained within a
    /// session is otherwise lost the moment that session stops.</summary>
    public TimeSpan SaveInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A member who sends nothing for this long is presumed dead (crashed, hard-closed, or had their
    /// network taken) and is dropped from the session. A live client pings well inside this window,
    /// so this rarely fires for the alive.
    /// </summary>
    public TimeSpan ClientTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Version of the app the session is written against. A client on a different version is
    /// refused at the join and told which version to run.
    /// </summary>
    public string RequiredAppVersion { get; init; }

    /// <summary>
    /// Keep voice traffic out of the server.
    /// </summary>
    internal bool IgnoreCalls { get; init; }
}
