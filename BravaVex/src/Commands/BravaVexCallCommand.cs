/*
 * Toggles the voice call of a session chosen through SessionFlows.Pick. If its client is already
 * in a call, the session leaves it; otherwise SyncController.JoinCall is asked to join, and any
 * text it returns is printed as the reason for failure.
 */
using BravaVex.Core.Client;
using BravaVex.Sync;
using Rhino;
using Rhino.Commands;

namespace BravaVex.Commands;

/// <summary>
/// Joins the voice call of an open session, or leaves it.
/// </summary>
public class BravaVexCallCommand : Command
{
    public override string EnglishName => "BravaVexCall";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        SyncController Sync = BravaVexPlugIn.Instance.Sync;
        SyncSession? Session = SessionFlows.Pick(doc, mode);
        if (Session is null)
            return Result.Nothing;

        if (Session.Client.InCall)
        {
            Session.LeaveCall();
            return Result.Success;
        }

        // A null answer means the join went ahead; anything else is why it didn't.
        string? Problem = Sync.JoinCall(Session);
        if (Problem is not null)
        {
            RhinoApp.WriteLine("BravaVex: couldn't join the call. " + Problem);
            return Result.Failure;
        }

        RhinoApp.WriteLine($"BravaVex: joining the call in \"{Session.Name}\". BravaVexMute turns your microphone off and on; BravaVexCall again leaves.");
        return Result.Success;
    }
}
