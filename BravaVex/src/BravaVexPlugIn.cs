using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using BravaVex.Sync;
using BravaVex.UI;



namespace BravaVex;

///<summary>
/// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
/// class. DO NOT create instances of this class yourself. It is the
/// responsibility of Rhino to create an instance of this class.</para>
/// <para>To complete plug-in information, please also see all PlugInDescription
/// attributes in AssemblyInfo.cs (you might need to click "Project" ->
/// "Show All Files" to see it in the "Solution Explorer" window).</para>
///</summary>
public class BravaVexPlugIn : PlugIn
{
    /// <summary>
    /// Rhino creates this class once at load; the constructor publishes it so the rest of the
    /// plug-in can reach it through Instance.
    /// </summary>
    public BravaVexPlugIn()
    {
        Instance = this;
    }

    ///<summary>Gets the only instance of the BravaVexPlugIn plug-in.</summary>
    public static BravaVexPlugIn? Instance { get; private set; }

    public SyncController? Sync { get; private set; }

#pragma warning disable CA1416
    /// <summary>
    /// The controller exists before the panel is registered, so a panel created at any point after
    /// load finds Sync already set.
    /// </summary>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Sync = new SyncController(this);
        Panels.RegisterPanel(this, typeof(SyncPanel), "BravaVex " + typeof(BravaVexPlugIn).Assembly.GetName().Version?.ToString(3), typeof(BravaVexPlugIn).Assembly, "BravaVex.Resources.PanelIcon.svg", PanelType.System);
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Sessions are left before the controller is disposed, so the others get the closing reason
    /// while the connections still stand.
    /// </summary>
    protected override void OnShutdown()
    {
        Sync?.LeaveAll("Rhino is closing.");
        Sync?.Dispose();
        base.OnShutdown();
    }
#pragma warning restore CA1416
}
