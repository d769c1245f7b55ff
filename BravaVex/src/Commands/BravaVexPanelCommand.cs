/*
 * Opens the panel, found by the SyncPanel class's GUID, but only once the license check passes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace BravaVex.Commands;

/// <summary>
/// Opens the BravaVex panel.
/// </summary>
public class BravaVexPanelCommand : Command
{
    public override string EnglishName => "BravaVexPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (!LicenseGate.Check())
            return Result.Cancel;

        Panels.OpenPanel(typeof(UI.SyncPanel).GUID);
        return Result.Success;
    }
}
