// Stand-in for the Rhino host (RhinoCommon), not the real library: panels, dialogs and the status bar.
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI;

public enum PanelType { PerDoc, System }
public enum ShowMessageButton { OK, YesNo }
public enum ShowMessageIcon { None, Warning }
public enum ShowMessageDefaultButton { Button1, Button2 }
public enum ShowMessageOptions { None }
public enum ShowMessageMode { ApplicationModal }
public enum ShowMessageResult { None, OK, Yes, No }

public static class Panels
{
    internal static readonly Dictionary<Guid, string> Registered = [];
    internal static readonly HashSet<Guid> Open = [];

    public static void RegisterPanel(PlugIn plugIn, Type panelClass, string caption, Assembly iconAssembly, string iconResourceName, PanelType type) =>
        Registered[panelClass.GUID] = caption;

    public static void OpenPanel(Guid panelId)
    {
        if (!Registered.TryGetValue(panelId, out var caption)) return;
        Open.Add(panelId);
        RhinoApp.WriteLine($"Panel \"{caption}\" is open (this host draws no panels).");
    }
}

public static class Dialogs
{
    public static void ShowMessage(string message, string title) => RhinoApp.WriteLine($"[{title}] {message}");

    /// <summary>
    /// Rhino shows a modal message box here, but this stub prints the message and reads a yes or no
    /// through RhinoApp.Answer, ignoring parent, icon, options and mode.
    /// </summary>
    public static ShowMessageResult ShowMessage(object? parent, string message, string title, ShowMessageButton buttons, ShowMessageIcon icon,
        ShowMessageDefaultButton defaultButton, ShowMessageOptions options, ShowMessageMode mode)
    {
        ShowMessage(message, title);
        var answer = RhinoApp.Answer(defaultButton == ShowMessageDefaultButton.Button2 ? "Yes or No <No>" : "Yes or No <Yes>", false);
        var yes = answer is { Length: > 0 } ? answer.StartsWith('y') || answer.StartsWith('Y') : answer is not null && defaultButton == ShowMessageDefaultButton.Button1;
        return yes ? ShowMessageResult.Yes : ShowMessageResult.No;
    }
}

public static class StatusBar
{
    private static string s_message = "";
    public static void ClearMessagePane() => s_message = "";

    public static void SetMessagePane(string text)
    {
        if (text != s_message) RhinoApp.WriteLine($"[status] {text}");
        s_message = text;
    }
}

public static class RhinoEtoApp
{
    /// <summary>
    /// Always null in this stub, whereas Rhino returns the document's main Eto window.
    /// </summary>
    public static Eto.Forms.Window? MainWindowForDocument(RhinoDoc doc) => null;
}
