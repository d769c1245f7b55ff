/*
 * Leaves a session picked for this model. A host with other people in the session is asked first,
 * because leaving ends it for them. The model is left as it is.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace BravaVex.Commands;

/// <summary>
/// Leaves a session.
/// </summary>
public class BravaVexLeaveCommand : Command
{
    public override string EnglishName => "BravaVexLeave";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // No session picked means nothing to do, and the command reports Nothing rather than
        // Cancel.
        var session = Sync.SessionFlows.Pick(doc, mode);
        if (session == null)
            return Result.Nothing;

        // Declining the question leaves the session untouched.
        if (!ConfirmEndingForOthers(session, mode))
            return Result.Cancel;

        BravaVexPlugIn.Instance.Sync.Leave(session, null);

        RhinoApp.WriteLine($"BravaVex: you left \"{session.Name}\". The model stays as it is; save it if you want to keep it.");
        return Result.Success;
    }

    /// <summary>
    /// The host ends the session for everyone by leaving it, so the host is asked first. In a script
    /// there is no one to ask.
    /// </summary>
    internal static bool ConfirmEndingForOthers(Sync.SyncSession session, RunMode mode)
    {
        var others = session.Client.Users.Count;
        // It asks only when hosting, with at least one user present, and run interactively. Every
        // other case goes ahead.
        if (!session.IsHosting || others == 0 || mode != RunMode.Interactive)
            return true;

        var who = others == 1 ? "1 other person is" : $"{others} other people are";
        // The default button is No, so pressing Enter keeps the session. Only Yes returns true.
        return Dialogs.ShowMessage(
                null,
                $"{who} in \"{session.Name}\". You're hosting it, so leaving ends it for everyone. "
                    + "They keep their copies of the model.\n\nEnd the session?",
                "BravaVex",
                ShowMessageButton.YesNo,
                ShowMessageIcon.Warning,
                ShowMessageDefaultButton.Button2,
                ShowMessageOptions.None,
                ShowMessageMode.ApplicationModal) == ShowMessageResult.Yes;
    }
}
