using System.Globalization;
using System.Net;
using System.Text;

namespace BravaVex.Core.Discovery;

/// <summary>Wire format of the LAN discovery beacon — deliberately not <see cref="Protocol.Wire"/>:
/// a beacon is a one-way hint and uses its own plain line-based text format.</summary>
public static class BeaconFormat
{
    private const string Magic = "FoRhinoSync";
    private const string Version = "1";

    // Lines: magic, version, session id (N), port, member count, host machine, session name.
    public static byte[] Encode(Guid sessionId, string sessionName, string hostMachine,
                                int port, int memberCount)
        => Encoding.UTF8.GetBytes(string.Join('\n', [
            Magic, Version,
            sessionId.ToString("N"),
            port.ToString(CultureInfo.InvariantCulture),
            memberCount.ToString(CultureInfo.InvariantCulture),
            OneLine(hostMachine),
            OneLine(sessionName)]));

    /// <summary>Null when the datagram isn't one of ours.</summary>
    public static SessionBeacon? TryParse(byte[] datagram, IPAddress from, DateTime nowUtc)
    {
        string[] lines;
        try { lines = Encoding.UTF8.GetString(datagram).Split('\n'); }
        catch (ArgumentException) { return null; }
        // Seven lines are required and any further lines are ignored, so a newer sender can append
        // fields; a wrong magic or version rejects the datagram outright.
        if (lines.Length < 7 || lines[0] != Magic || lines[1] != Version) return null;
        // NumberStyles.None rejects signs, spaces and separators, so a port or count only ever
        // parses as a plain non-negative decimal.
        if (!Guid.TryParseExact(lines[2], "N", out var sessionId) ||
            !int.TryParse(lines[3], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            !int.TryParse(lines[4], NumberStyles.None, CultureInfo.InvariantCulture, out var memberCount))
            return null;
        // A dual-mode socket can report an IPv4 peer as ::ffff:a.b.c.d; mapping it back keeps one
        // address form per host in the listener's keys.
        if (from.IsIPv4MappedToIPv6) from = from.MapToIPv4();
        return new SessionBeacon(sessionId, lines[6], lines[5], from.ToString(), port, memberCount, nowUtc);
    }

    /// <summary>
    /// Both line breaks become spaces, so a name can never shift the fixed line positions that
    /// TryParse reads by index.
    /// </summary>
    private static string OneLine(string text) => text.Replace('\n', ' ').Replace('\r', ' ');
}
