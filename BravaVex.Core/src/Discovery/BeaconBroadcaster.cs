using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BravaVex.Core.Discovery;

/// <summary>Host side of the beacon: re-announces the active session on the discovery
/// port until stopped.</summary>
public sealed class BeaconBroadcaster : IDisposable
{
    private readonly Func<byte[]> _beacon;
    private readonly int _discoveryPort;
    private readonly IReadOnlyList<IPAddress>? _fixedTargets;
    private UdpClient? _udp;
    private System.Threading.Timer? _timer;

    /// <summary><paramref name="beacon"/> is evaluated at every announcement, so counts stay fresh.
    /// <paramref name="targets"/> fixes the broadcast addresses instead of enumerating interfaces
    /// (used when the host pins its UDP feeds, and in tests).</summary>
    public BeaconBroadcaster(Func<byte[]> beacon, int discoveryPort = Defaults.DiscoveryPort,
                             IReadOnlyList<IPAddress>? targets = null)
    {
        _beacon = beacon;
        _discoveryPort = discoveryPort;
        _fixedTargets = targets;
    }

    public void Start()
    {
        _udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // Due time 0 announces immediately, then every 2000 ms; the listener's 7 s freshness
        // window depends on this period.
        _timer = new System.Threading.Timer(_ => Announce(), null, 0, 2000);
    }

    private void Announce()
    {
        // Copied to a local because Dispose can null the field while a timer callback is running.
        var udp = _udp;
        if (udp is null) return;
        byte[] datagram;
        try { datagram = _beacon(); }
        catch (Exception) { return; } // beacon provider threw — skip this round, keep announcing
        foreach (var target in _fixedTargets ?? Targets())
        {
            // A send failing on one target (unreachable network, interface going down) must not
            // stop the remaining targets from being tried.
            try { udp.Send(datagram, datagram.Length, new IPEndPoint(target, _discoveryPort)); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    /// <summary>Limited broadcast plus each interface's directed broadcast. Enumerated per
    /// announcement so a machine that changes network (VPN up, Wi-Fi switch) gets re-broadcast
    /// on within ~2 s; a failing provider is contained — the limited broadcast and loopback
    /// are still used.</summary>
    private static IEnumerable<IPAddress> Targets()
    {
        // A set, because several interfaces or the fixed entries can yield the same address and
        // each should be sent to once per round.
        var targets = new HashSet<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork ||
                        unicast.IPv4Mask is null) continue;
                    var address = unicast.Address.GetAddressBytes();
                    var mask = unicast.IPv4Mask.GetAddressBytes();
                    if (mask.All(b => b == 0)) continue; // broken mask isn't a usable directed broadcast
                    var directed = new byte[4];
                    for (var i = 0; i < 4; i++) directed[i] = (byte)(address[i] | ~mask[i]);
                    targets.Add(new IPAddress(directed));
                }
            }
        }
        catch (NetworkInformationException) { }
        return targets;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        _udp?.Dispose();
        _udp = null;
    }
}
