using BravaVex.Core;
using BravaVex.Sync;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;

namespace BravaVex.Commands;

/// <summary>
/// Hosts a session for the current Rhino document and shares it on your own
/// address, so colleagues can open it in their own Rhino a moment later.
/// </summary>
public class BravaVexHostCommand : Command
{
    public override string EnglishName => "BravaVexHost";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!LicenseGate.Check())
            return Result.Cancel;
        if (doc is null)
        {
            RhinoApp.WriteLine("BravaVex: open the model to share first.");
            return Result.Nothing;
        }
        string Name = SessionFlows.DefaultSessionName(doc);
        // Default 7878, limited to 1024 through 65535.
        OptionInteger Port = new(Defaults.SessionPort, 1024, 65535); // registered ports only: 0 is the OS's business, not a choice

        // The "Port" option is offered together with the name so someone behind a
        // blocked default port can move the session somewhere else instead of
        // losing it to a bind failure.
        GetString Input = new();
        Input.SetCommandPrompt("Session name");
        Input.SetDefaultString(Name);
        Input.AcceptNothing(true);
        Input.AddOptionInteger("Port", ref Port);
        GetResult R;
        // Choosing the Port option returns Option and the prompt is shown again, so name and port
        // can be set in either order.
        do
        {
            R = Input.GetLiteralString();
        } while (R == GetResult.Option);

        if (R == GetResult.String)
        {
            // Quotes are stripped because a name with spaces may be typed quoted.
            string Typed = Input.StringResult().Trim().Trim('"');
            if (Typed.Length > 0)
                Name = Typed;
        }
        else if (R != GetResult.Nothing)
            return Result.Cancel;

        return SessionFlows.Host(doc, Name, Port.CurrentValue);
    }
}
