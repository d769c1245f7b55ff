/*
 * Turns the microphone off or on in the current call, and says which state it is now in.
 */
using Rhino;
using Rhino.Commands;

namespace BravaVex.Commands;

/// <summary>
/// Mutes or unmutes the microphone during a call.
/// </summary>
public class BravaVexMuteCommand : Command
{
    public override string EnglishName => "BravaVexMute";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var call = BravaVexPlugIn.Instance.Sync.CallSession;
        // With no call session there is nothing to mute.
        if (call == null)
        {
            RhinoApp.WriteLine("BravaVex: not in a call. BravaVexCall joins the session's call.");
            return Result.Nothing;
        }

        // The message reads Muted back after SetMuted, so it shows the state the client now holds.
        call.SetMuted(!call.Client.Muted);
        RhinoApp.WriteLine(call.Client.Muted
            ? "BravaVex: your microphone is off. BravaVexMute again turns it on."
            : "BravaVex: your microphone is on.");
        return Result.Success;
    }
}
