using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace BravaVex.Core.Discovery;

/// <summary>Client side of the beacon: collects the sessions announced on the LAN.</summary>
public sealed class BeaconListener : IDisposable
{
    private readonly int _discoveryPort;
    private UdpClient? _udp;
    private readonly ConcurrentDictionary<(Guid Session, string Address), SessionBeacon> _heard = new();
    private readonly CancellationTokenSource _stop = new();

    public BeaconListener(int discoveryPort = Defaults.DiscoveryPort)
    {
        _discoveryPort = discoveryPort;
    }

    /// <summary>Raised on the thread pool when a session is first heard at an address.</summary>
    public event Action? SessionsChanged;

    /// <summary>Non-null when the listening socket couldn't be opened — the UI should say so rather
    /// than silently showing an empty list.</summary>
    public string? Problem { get; private set; }

    public void Start()
    {
        UdpClient? udp = null;
        try
        {
            // IPv4 any-address only: it catches both broadcasts and unicasts.
            udp = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress lets several listeners on one machine bind the same discovery port;
            // without it a second one would fail and only set Problem.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
            _udp = udp;
            _ = Task.Run(ReceiveLoopAsync);
        }
        catch (SocketException e)
        {
            udp?.Dispose();
            // The port couldn't be bound — we just won't see announcements and the UI
            // reports the problem.
            Problem = $"Can't listen for sessions on UDP port {_discoveryPort}: {e.Message}";
        }
    }

    /// <summary>The currently-heard sessions, one per session, fresh ones only.
    /// Same session at several addresses (dual-homed host) collapses to one entry with a
    /// sensible default address. A session whose address went stale (host moved
    /// networks, session restarted) yields to a newer announcement of the same session.</summary>
    public IReadOnlyList<SessionBeacon> Sessions
    {
        get
        {
            // With a 2 s announcement period, about three consecutive beacons must be lost before
            // a session drops out of the list.
            var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(7);
            return _heard.Values
                .Where(b => b.LastHeardUtc >= cutoff)
                .GroupBy(b => b.SessionId)
                .Select(g => g.OrderBy(b => b.Address.StartsWith("127.", StringComparison.Ordinal) ? 1 : 0)
                              .ThenByDescending(b => b.LastHeardUtc)
                              .First())
                .OrderBy(b => b.SessionName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        while (!_stop.IsCancellationRequested && _udp is not null)
        {
            UdpReceiveResult datagram;
            try { datagram = await _udp.ReceiveAsync(_stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var beacon = BeaconFormat.TryParse(datagram.Buffer, datagram.RemoteEndPoint.Address, DateTime.UtcNow);
            if (beacon is null) continue;
            // The key is session plus address, so a dual-homed host keeps one entry per address
            // and the event fires only for a new pair, not for each re-announcement.
            var known = _heard.ContainsKey((beacon.SessionId, beacon.Address));
            _heard[(beacon.SessionId, beacon.Address)] = beacon;
            if (!known) SessionsChanged?.Invoke();
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the pending ReceiveAsync, so the loop exits through
        // OperationCanceledException before the socket is disposed under it.
        _stop.Cancel();
        _udp?.Dispose();
        _udp = null;
    }
}
