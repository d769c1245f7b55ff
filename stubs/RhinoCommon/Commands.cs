// Stand-in for the Rhino host (RhinoCommon), not the real library: commands.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }
public enum RunMode { Interactive, Scripted }
public enum Style { None, ScriptRunner }

/// <summary>
/// This stub does not store the style argument. In RhinoCommon the attribute keeps it and exposes
/// it as Styles.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class CommandStyleAttribute(Style style) : Attribute;

public class CommandEventArgs(Command command, RhinoDoc? doc) : EventArgs
{
    public uint DocumentRuntimeSerialNumber { get; } = doc?.RuntimeSerialNumber ?? 0;
    public string? CommandEnglishName => command.EnglishName;
}

public abstract class Command
{
    internal static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);
    private static int s_depth;

    public static event EventHandler<CommandEventArgs>? BeginCommand;
    public static event EventHandler<CommandEventArgs>? EndCommand;

    public abstract string EnglishName { get; }
    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    public static bool InCommand() => s_depth > 0;

    internal Result Run(RunMode mode)
    {
        var doc = RhinoDoc.ActiveDoc!;
        var args = new CommandEventArgs(this, doc);
        s_depth++;
        BeginCommand?.Invoke(this, args);
        try { return RunCommand(doc, mode); }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"{EnglishName} failed: {e}");
            return Result.Failure;
        }
        finally
        {
            s_depth--;
            EndCommand?.Invoke(this, args);
        }
    }
}
