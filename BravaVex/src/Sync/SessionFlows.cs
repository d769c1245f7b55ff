using System.Diagnostics;
using BravaVex.Core.Client;
using BravaVex.Core.Net;
using BravaVex.Core.Protocol;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Runtime;
using Rhino.UI;

namespace BravaVex.Sync;

/// <summary>
/// The session flows behind the commands: host, join, and picking the session a command is about.
/// <para>
/// A model is in at most one session. Join puts the session into the open model when it's
/// blank and free, else into a fresh one. When this Rhino is already in a session (and it
/// isn't a Mac), the join runs in another Rhino started at <c>BravaVexJoin &lt;address&gt;</c>,
/// which joins by itself. <see cref="Pick"/> is what a session command does for the model
/// it was run in: that model's session, else the one session in this Rhino, else ask.
/// </para>
/// </summary>
internal static class SessionFlows
{
    private static SyncController Sync => BravaVexPlugIn.Instance.Sync;

    /// <summary>The host flow: this model becomes the session's.</summary>
    public static Result Host(RhinoDoc doc, string sessionName, int port)
    {
        // A model is in at most one session, so hosting is refused before the licence check or any
        // network work.
        var existing = Sync.SessionFor(doc);
        if (existing is not null)
        {
            RhinoApp.WriteLine($"BravaVex: this model is already in session \"{existing.Name}\". Host another model, or run BravaVexLeave first.");
            return Result.Nothing;
        }
        if (!Licensed()) return Result.Failure;
        SyncSession session;
        // A failure to start (a port in use, say) is reported and ends as Cancel, not Failure, so
        // nothing is left half started.
        try { session = Sync.Host(doc, sessionName, port); }
        catch (Exception e) { RhinoApp.WriteLine($"BravaVex: couldn't start the session: {e.Message}"); return Result.Cancel; }
        RhinoApp.WriteLine($"BravaVex: hosting \"{sessionName}\". The others run BravaVexJoin and pick it, or type {string.Join(" or ", session.HostAddresses)}.");
        RhinoApp.WriteLine("BravaVex: the session runs in this Rhino: leaving, or closing this model, ends it for everyone (they keep their copies).");
        return Result.Success;
    }

    /// <summary>The join flow: the session's model, into this one or a fresh one.</summary>
    public static Result Join(RhinoDoc? doc, string address)
    {
        if (!Licensed()) return Result.Failure;
        if (!SessionAddress.TryParse(address, out var host, out var port))
        {
            RhinoApp.WriteLine($"BravaVex: \"{address}\" isn't an address. Use the host's address, e.g. 192.168.1.20 or 192.168.1.20:7878.");
            return Result.Cancel;
        }

        ProbeReplyMessage probe;
        // Blocks the command for up to five seconds; asking first gives the session id, name, user
        // count and record count before any model is touched.
        try { probe = SessionProbe.QueryAsync(host, port, TimeSpan.FromSeconds(5), default).GetAwaiter().GetResult(); }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"BravaVex: can't reach a session at {SessionAddress.Format(host, port)}: {e.Message}");
            RhinoApp.WriteLine("BravaVex: check the address, that the host's BravaVex session is running, and that the host's firewall lets Rhino accept connections.");
            return Result.Cancel;
        }
        // Protocol 2 is the only one this side speaks; any other version is refused before
        // anything joins.
        if (probe.ProtocolVersion != 2)
        {
            RhinoApp.WriteLine($"BravaVex: the session at {address} runs a different BravaVex version (protocol {probe.ProtocolVersion}, this one has 2). Install the host's version.");
            return Result.Cancel;
        }

        // Already in it (this Rhino, or another open model): bring that session's model
        // forward and stop, never join twice.
        var existing = Sync.Find(probe.SessionId);
        if (existing is not null)
        {
            RhinoApp.WriteLine($"BravaVex: you're in \"{existing.Name}\" already: its model is brought to the front.");
            SyncController.BringForward(existing);
            return Result.Nothing;
        }

        // Checked only after the duplicate test, so a session this Rhino already has is brought
        // forward instead of opening a second Rhino for it.
        if (!HostUtils.RunningOnOSX && Sync.InSession)
            return OpenInAnotherRhino(address, probe.SessionName);

        // A model already in a session is never reused, even when it is the one the command ran
        // in.
        var usable = doc is not null && Sync.SessionFor(doc) is null ? doc : null;
        var people = $"{probe.Users.Count} {(probe.Users.Count == 1 ? "person" : "people")}";

        // A session with no model yet: this Rhino uploads its model there.
        if (probe.RecordCount == 0)
        {
            // An empty session takes its model from this side, so the open model is used as it is,
            // blank or not, as long as it is in no session.
            var seedDoc = usable ?? OpenNewModel();
            if (seedDoc is null)
            {
                RhinoApp.WriteLine("BravaVex: no model is free for the session and a new one couldn't be made, so you didn't join.");
                return Result.Cancel;
            }
            // ReferenceEquals tells whether the open model was used or OpenNewModel made one.
            RhinoApp.WriteLine($"BravaVex: \"{probe.SessionName}\" ({people}) has no model yet: uploading {(ReferenceEquals(seedDoc, doc) ? "this one" : "a new, empty one")} into it.");
            Sync.Join(seedDoc, host, port, JoinMode.Seed, probe.SessionName, probe.SessionId);
            return Result.Success;
        }

        // Adopting replaces the model's content with the session's, so only an untitled,
        // unmodified, empty model is used; anything else gets a fresh one.
        var inBlank = usable is not null && IsBlank(usable);
        RhinoApp.WriteLine($"BravaVex: opening \"{probe.SessionName}\" ({people}) in {(inBlank ? "this untitled model" : "a new model")}…");
        var adoptDoc = inBlank ? usable! : OpenNewModel();
        if (adoptDoc is null) { RhinoApp.WriteLine("BravaVex: no new model was opened, so you didn't join."); return Result.Failure; }
        Sync.Join(adoptDoc, host, port, JoinMode.Adopt, probe.SessionName, probe.SessionId);
        return Result.Success;
    }

    /// <summary>
    /// This Rhino is already in a session: another Rhino starts at
    /// <c>BravaVexJoin &lt;address&gt;</c>, which joins by itself. Not used on Mac.
    /// </summary>
    private static Result OpenInAnotherRhino(string address, string sessionName)
    {
        try
        {
            // Starts the same executable, so the second Rhino has this plug-in and runs the
            // scripted, dash-prefixed BravaVexJoin with the same address text on start.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath
                                               ?? throw new InvalidOperationException("Rhino's program file isn't known"),
                    $"/nosplash /runscript=\"_-BravaVexJoin {address}\"")
                { UseShellExecute = false });
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"BravaVex: couldn't start another Rhino for \"{sessionName}\" ({e.Message}). Start one yourself and join from there.");
            return Result.Cancel;
        }
        RhinoApp.WriteLine($"BravaVex: this model is in a session already, so \"{sessionName}\" opens in another Rhino, which joins it by itself.");
        return Result.Success;
    }

    /// <summary>The session a command is about, and says why when it can't tell.</summary>
    public static SyncSession? Pick(RhinoDoc? doc, RunMode mode)
    {
        // The session of the model the command ran in wins even when this Rhino is in several.
        var mine = doc is null ? null : Sync.SessionFor(doc);
        if (mine is not null) return mine;
        var sessions = Sync.Sessions;
        if (sessions.Count == 0) { RhinoApp.WriteLine("BravaVex: not in a session."); return null; }
        if (sessions.Count == 1) return sessions[0];
        // Scripted, with several sessions here: asking, in a script, is waiting for an
        // Enter nobody will give.
        if (mode != RunMode.Interactive) { RhinoApp.WriteLine("BravaVex: this model isn't in a session, and this Rhino is in several: run it in the model of the session it's for."); return null; }
        for (var i = 0; i < sessions.Count; i++) RhinoApp.WriteLine($"  {i + 1}. {sessions[i].Name}");
        // The prompt starts at 1 and is bounded to 1..Count, so index - 1 is always a valid list
        // index.
        var index = 1;
        return RhinoGet.GetInteger("This model isn't in a session. Which session?", false, ref index, 1, sessions.Count) == Result.Success
            ? sessions[index - 1]
            : null;
    }

    private static bool Licensed()
    {
        // Shows a dialog, so it is kept out of the paths that refuse before checking the licence.
        if (!LicenseGate.IsExpired) return true;
        Dialogs.ShowMessage(LicenseGate.ExpiredMessage, "BravaVex");
        return false;
    }

    /// <summary>Untitled, unmodified, unobjected: the model a session click would rather use than open another one.</summary>
    private static bool IsBlank(RhinoDoc doc) =>
        string.IsNullOrEmpty(doc.Path) && !doc.Modified && doc.Objects.Count == 0;

    /// <summary>
    /// Opens a fresh model without a template, through the New command, and returns it.
    /// Null when Rhino wouldn't.
    /// </summary>
    private static RhinoDoc? OpenNewModel()
    {
        // New does not return the model it makes; the one with a serial number absent before the
        // script ran is taken as the new one.
        var before = RhinoDoc.OpenDocuments().Select(d => d.RuntimeSerialNumber).ToHashSet();
        // The None answer skips the template, so the new model starts empty.
        RhinoApp.RunScript("_-New _None", false);
        return RhinoDoc.OpenDocuments().FirstOrDefault(d => !before.Contains(d.RuntimeSerialNumber));
    }

    /// <summary>The sensible default name for this Rhino's next session.</summary>
    public static string DefaultSessionName(RhinoDoc? doc) =>
        $"{(string.IsNullOrEmpty(doc?.Name) ? "Untitled" : Path.GetFileNameWithoutExtension(doc!.Name))} ({UserProfile.Name})";
}
