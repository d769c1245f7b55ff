/*
 * Prints the state of every open session to the command line: address and status, the model and
 * its queued edits, each user's selection, activity and whom they follow, the call members, and
 * whether it is reconnecting.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using BravaVex.Core.Client;
using BravaVex.Core.Protocol;
using BravaVex.Sync;

namespace BravaVex.Commands;

/// <summary>
/// Reports whether sessions are open and what they contain, as text in the Rhino command line.
/// </summary>
public class BravaVexStatusCommand : Command
{
    public override string EnglishName => "BravaVexStatus";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var sync = BravaVexPlugIn.Instance.Sync;
        // Not being in a session still counts as success. The last end reason is shown when there
        // is one.
        if (!sync.InSession)
        {
            var ended = sync.LastEndReason;
            RhinoApp.WriteLine(ended != null
                ? $"BravaVex: not in a session. Last session: {ended}"
                : "BravaVex: not in a session.");
            return Result.Success;
        }

        if (sync.Sessions.Count > 1)
            RhinoApp.WriteLine($"BravaVex: in {sync.Sessions.Count} sessions, each in a model of its own.");

        foreach (var session in sync.Sessions)
            Print(session, session == sync.SessionFor(doc));

        return Result.Success;
    }

    private static void Print(SyncSession session, bool thisModel)
    {
        var client = session.Client;
        var how = session.IsHosting ? "hosting" : "joined";
        RhinoApp.WriteLine(
            $"BravaVex: {how} \"{session.Name}\" at {client.Address}, {client.Status}{(thisModel ? " (this model)" : "")}.");
        // Only the host lists addresses, joined with "or".
        if (session.IsHosting)
            RhinoApp.WriteLine("  Others join with: " + string.Join(" or ", session.HostAddresses));
        RhinoApp.WriteLine($"  Model: {session.Document.Name ?? "(untitled)"}. Edits waiting to be sent: {client.UnsentCount}, waiting for the session: {client.PendingCount}.");
        RhinoApp.WriteLine("  You: " + client.UserName);

        foreach (var user in client.Users)
        {
            // An empty activity adds nothing to the line.
            var state = user.Activity.Length > 0 ? $", in {user.Activity}" : "";
            // Guid.Empty means the user follows no one. Otherwise the followed name is looked up
            // among the users, falling back to "someone", and reads "you" when it is this client's
            // id.
            if (user.Following != Guid.Empty)
            {
                var name = client.Users.FirstOrDefault(u => u.Info.ClientId == user.Following)?.Info.Name ?? "someone";
                state += user.Following == client.ClientId ? ", following you" : $", following {name}";
            }
            // An empty description prints as "nothing selected".
            var objects = session.Adapter.DescribeHeld(user.Selection);
            RhinoApp.WriteLine(
                $"  {user.Info.Name} ({user.Info.Machine}): {(objects.Length == 0 ? "nothing selected" : objects)}{state}");
        }

        // The call line also appears when this client is in the call with no members listed. Its
        // own id reads as "you", and ids not found among the users read as "someone".
        if (client.CallMembers.Count > 0 || client.InCall)
        {
            var inCall = client.CallMembers.Select(m =>
                (m.ClientId == client.ClientId ? "you" : client.Users.FirstOrDefault(u => u.Info.ClientId == m.ClientId)?.Info.Name ?? "someone")
                + (m.Muted ? " (muted)" : ""));
            RhinoApp.WriteLine("  In the call: " + string.Join(", ", inCall) + ".");
        }

        // Only the Reconnecting status adds this note.
        if (client.Status == SyncStatus.Reconnecting)
            RhinoApp.WriteLine("  Reconnecting: your edits are kept and sent when the connection is back.");
    }
}
