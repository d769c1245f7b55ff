namespace BravaVex.Core;

/// <summary>
/// The two ports sit one apart; changing either one means changing it on every peer.
/// </summary>
public static class Defaults
{
    public const int SessionPort = 7878;       // the live TCP channel
    public const int DiscoveryPort = 7877;     // the LAN beacon
}
