/*
 * Joins a session picked from the ones heard on the network, or at an address typed in. Discovery
 * starts first. When run interactively, the command waits briefly for sessions to be heard; a
 * script takes whatever has been heard so far. A number within the list becomes that session's
 * address, and any other answer goes to SessionFlows.Join as typed.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BravaVex.Commands;

/// <summary>
/// Joins a session heard on this network, or one at the address the host gives.
/// </summary>
[CommandStyle(Style.ScriptRunner)]
public class BravaVexJoinCommand : Command
{
    public override string EnglishName => "BravaVexJoin";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Without a license the command ends here, before discovery starts.
        if (!LicenseGate.Check())
            return Result.Cancel;

        var sync = BravaVexPlugIn.Instance.Sync;
        sync.StartDiscovery();
        // A script doesn't wait, so its list may still be empty just after discovery starts.
        var sessions = mode == RunMode.Interactive ? WaitForSessions(sync) : sync.DiscoveredSessions;

        if (sessions.Count > 0)
        {
            RhinoApp.WriteLine("Sessions on this network:");
            for (var i = 0; i < sessions.Count; i++)
                RhinoApp.WriteLine($"  {i + 1}. {Describe(sessions[i])}"
                    + (sync.Find(sessions[i].SessionId) is { } joined ? joined.IsHosting ? ", hosted here" : ", you're in it" : ""));
        }
        else if (mode == RunMode.Interactive)
        {
            RhinoApp.WriteLine(
                "BravaVex: no sessions heard on this network. Type the host's address (BravaVexHost showed it on their screen).");
        }

        var input = new GetString();
        input.SetCommandPrompt(sessions.Count > 0
            ? "Session number, or the host's address"
            : "Host's address (e.g. 192.168.1.20)");
        // Only with a list is there a default, the first session.
        if (sessions.Count > 0)
            input.SetDefaultString("1");
        input.AcceptNothing(true);     // an empty answer reaches us, and takes the default below

        // An empty answer with sessions heard means the first one; with none heard, or on cancel,
        // the command ends.
        var result = input.Get();
        string address;
        if (result == GetResult.String)
            address = input.StringResult().Trim();
        else if (result == GetResult.Nothing && sessions.Count > 0)
            address = "1";
        else
            return Result.Cancel;

        var number = int.TryParse(address, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)
            && n >= 1 && n <= sessions.Count;
        if (number)
            address = BravaVex.Core.Net.SessionAddress.Format(
                sessions[n - 1].Address, sessions[n - 1].Port);

        return Sync.SessionFlows.Join(doc, address);
    }

    /// <summary>
    /// Discovery has only just started, so an empty list means nothing has answered yet, not that
    /// there is nothing there. Waits a moment for the first session to be heard.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<BravaVex.Core.Discovery.SessionBeacon> WaitForSessions(
        Sync.SyncController sync)
    {
        // Polls for up to 2.5 seconds and returns once a session is heard. RhinoApp.Wait lets
        // Rhino handle its pending events between the 50 ms sleeps.
        var until = DateTime.UtcNow.AddSeconds(2.5);
        while (sync.DiscoveredSessions.Count == 0 && DateTime.UtcNow < until)
        {
            RhinoApp.Wait();
            System.Threading.Thread.Sleep(50);
        }
        return sync.DiscoveredSessions;
    }

    private static string Describe(BravaVex.Core.Discovery.SessionBeacon s)
    {
        // Singular for one member, plural otherwise, including zero.
        var people = s.MemberCount == 1 ? "1 person" : $"{s.MemberCount} people";
        return $"{s.SessionName} - {s.HostMachine}, {people} ({BravaVex.Core.Net.SessionAddress.Format(s.Address, s.Port)})";
    }
}
