// Stand-in for the Rhino host (RhinoCommon), not the real library: the application and its command line.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.Runtime;

namespace Rhino;

public static class RhinoApp
{
    private static readonly Stack<Queue<string>> s_scripts = new();
    private static BlockingCollection<string>? s_console;

    /// <summary>
    /// Writes to standard output; RhinoCommon writes to Rhino's command-line history.
    /// </summary>
    public static void WriteLine(string message) => Console.WriteLine(message);
    public static void Wait() => EtoPlatform.Tick();

    public static void RunScript(string script, bool echo)
    {
        var tokens = new Queue<string>(Regex.Matches(script, "\"[^\"]*\"|\\S+").Select(m => m.Value));
        s_scripts.Push(tokens);
        try
        {
            while (tokens.Count > 0 && !HostUtils.Exiting)
            {
                var name = tokens.Dequeue();
                var scripted = false;
                for (; name.Length > 0 && name[0] is '_' or '-'; name = name[1..]) scripted |= name[0] == '-';
                if (!Command.Registered.TryGetValue(name, out var command))
                {
                    WriteLine($"Unknown command: {name}");
                    return;
                }
                command.Run(scripted ? RunMode.Scripted : RunMode.Interactive);
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }
        finally { s_scripts.Pop(); }
    }

    // The rest of the typed line answers first, then the next line from the console; null is Escape or the end of input.
    internal static string? Answer(string prompt, bool restOfLine)
    {
        if (s_scripts.TryPeek(out var tokens) && tokens.Count > 0)
        {
            var answer = restOfLine ? string.Join(' ', tokens) : tokens.Dequeue();
            if (restOfLine) tokens.Clear();
            return answer.TrimStart('_');
        }
        Console.Write(prompt + ": ");
        return ReadLine()?.Trim();
    }

    internal static string? ReadLine()
    {
        if (s_console is null)
        {
            var lines = s_console = new();
            new Thread(() =>
            {
                while (Console.ReadLine() is { } line) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }
        while (!HostUtils.Exiting)
        {
            if (s_console.TryTake(out var line, 50)) return line;
            if (s_console.IsCompleted) return null;
            Wait();
        }
        return null;
    }
}
