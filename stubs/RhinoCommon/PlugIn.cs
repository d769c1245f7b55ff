// Stand-in for the Rhino host (RhinoCommon), not the real library: plug-ins.
namespace Rhino.PlugIns;

public enum LoadReturnCode { Success, ErrorShowDialog }

public abstract class PlugIn
{
    internal static readonly List<PlugIn> Loaded = [];
    /// <summary>
    /// Settings are kept only in memory here; RhinoCommon saves them between sessions.
    /// </summary>
    public PersistentSettings Settings { get; } = new();
    public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";
    public Guid Id => GetType().GUID;
    public static PlugIn? Find(Guid id) => Loaded.FirstOrDefault(p => p.Id == id);
    public static string PathFromId(Guid id) => Find(id)?.GetType().Assembly.Location ?? "";
    public virtual object? GetPlugInObject() => null;
    protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected internal virtual void OnShutdown() { }
}
