using System;
using Rhino;
using Rhino.UI;

namespace BravaVex;

/// <summary>Beta releases expire. When the expiry date passes, the commands and
/// panel refuse, before anything touches the network.</summary>
public static class LicenseGate
{
    /// <summary>The beta keeps working through this day; past it, the plug-in
    /// won't start a session. A product key would replace this mechanism.</summary>
    public static readonly DateTime ExpiresOn = new(2027, 12, 31);

    /// <summary>Whether the server told us to stop, here and now or in this
    /// version as shipped. Raises BlockedChanged when it flips.</summary>
    public static bool ServerBlocked
    {
        get => _serverBlocked;
        set
        {
            // Assigning the same value again raises nothing, so BlockedChanged fires only on a
            // real flip.
            if (_serverBlocked == value)
                return;
            _serverBlocked = value;
            BlockedChanged?.Invoke();
        }
    }
    private static bool _serverBlocked;
    public static event Action? BlockedChanged;

    /// <summary>True once the expiry date has passed, or the server said to stop.</summary>
    public static bool IsExpired => IsExpiredOn(DateTime.Now) || ServerBlocked;
    /// <summary>
    /// Only the calendar day counts: every moment of ExpiresOn itself still passes, and expiry
    /// begins at midnight after it.
    /// </summary>
    public static bool IsExpiredOn(DateTime date) => date.Date > ExpiresOn;

    public static string ExpiredMessage => $"This version of BravaVex worked until {ExpiresOn:d MMMM yyyy}.\n\nInstall the latest one: run PackageManager and search for BravaVex.";

    /// <summary>Titles every dialog the sync explains, whether it comes from a
    /// command or from the panel.</summary>
    public const string Title = "BravaVex";

    /// <summary>Tells the user why BravaVex won't start, and returns false.</summary>
    public static bool Check()
    {
        // Local time is used, so the cut-off follows the user's own clock and time zone.
        if (!IsExpired)
            return true;
        Dialogs.ShowMessage(ExpiredMessage, Title);
        return false;
    }
}
