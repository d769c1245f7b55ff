namespace BravaVex.Core.Net;

using System.Globalization;

/// <summary>
/// A host's contact point, written down - in a <see cref="Discovery.SessionBeacon"/> and in a file
/// someone shares - as <c>host:port</c>. A bare host still parses, on the default port 7878.
/// </summary>
public static class SessionAddress
{
    /// <summary>
    /// Splits a contact point. A colon is the separator, which is why an IPv6 host with a port has
    /// to arrive in brackets. An unbracketed address with more than one colon is taken whole, as
    /// the host, on the default port.
    ///
    /// Returns false for a port outside what TCP can be: a wrong port fails confusingly later,
    /// inside the connect, so a contact point that can't be right doesn't get stored as if it were.
    /// </summary>
    public static bool TryParse(string? text, out string host, out int port)
    {
        host = "";
        port = Defaults.SessionPort;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return false;

        int i;

        if (text.StartsWith('['))
        {
            // Bracketed: either just a v6 literal, or "[v6]:port". Nothing else valid fits.
            i = text.IndexOf(']');
            if (i < 0) return false;
            // An input like "[]" gives an empty host and returns false below, and "[::1]x" fails
            // because the rest doesn't start with a colon.
            host = text.Substring(1, i - 1);
            var rest = text[(i + 1)..];
            if (rest.Length == 0) return host.Length > 0;
            // For example, "[::1]:9000" gives host "::1" and port 9000.
            if (rest.StartsWith(':') && TryPort(rest[1..], out port)) return host.Length > 0;
            return false;
        }

        var colon = text.IndexOf(':');
        if (colon < 0)
        {
            host = text;          // a bare host name or IPv4 - the old shape, and still a valid contact point
            return true;
        }

        // For example, "fe80::1" has several colons, so it is taken whole as the host on port
        // 7878.
        if (colon != text.LastIndexOf(':'))
        {
            host = text;          // more than one colon and no brackets: an IPv6 literal on the default port
            return true;
        }

        host = text[..colon];
        // For example, "box:70000" fails because the port is above 65535, and ":80" fails because
        // the host is empty.
        return host.Length > 0 && TryPort(text[(colon + 1)..], out port);
    }

    /// <summary>The form <see cref="TryParse"/> reads back, bracketing only where it has to.</summary>
    public static string Format(string host, int port) =>
        host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";

    /// <summary>Digits only: no sign, whitespace or separators, and within what TCP allows.</summary>
    private static bool TryPort(string text, out int port) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) &&
        port > 0 && port < 65536;
}
