/*
 * Sends one line of chat to the session chosen through SessionFlows.Pick. The line is read at the
 * command line, trimmed and handed to the session's client, whose false answer is reported as not
 * being connected.
 */
using BravaVex.Core.Client;
using BravaVex.Sync;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;

namespace BravaVex.Commands;

/// <summary>
/// Asks for a line in a command-line prompt and sends it to everyone in the open
/// session.
/// </summary>
public class BravaVexChatCommand : Command
{
    public override string EnglishName => "BravaVexChat";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        SyncSession? Session = SessionFlows.Pick(doc, mode);
        if (Session is null)
            return Result.Nothing;
        SyncClient Client = Session.Client;
        GetString Input = new();
        Input.SetCommandPrompt($"Message to everyone in \"{Session.Name}\"");
        // A literal string keeps the spaces inside the message; any other result, such as Escape,
        // cancels.
        if (Input.GetLiteralString() != GetResult.String)
            return Result.Cancel;

        string Text = Input.StringResult().Trim();
        // Blank or all-space input sends nothing and counts as nothing done.
        if (Text.Length == 0)
            return Result.Nothing;

        if (!Client.SendChat(Text))
        {
            RhinoApp.WriteLine("BravaVex: not connected to the session right now, so the message wasn't sent.");
            return Result.Failure;
        }

        return Result.Success;
    }
}
