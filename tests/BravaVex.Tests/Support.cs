using BravaVex.Core.Protocol;
using Rhino;
using Rhino.Runtime;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BravaVex.Tests;

/// <summary>The stand-in host with BravaVex loaded, once for the whole test run, its command line captured.</summary>
static class Host
{
    static readonly StringWriter Output = new();

    static Host()
    {
        Console.SetOut(Output);
        HostUtils.Start();
        HostUtils.LoadPlugIn(typeof(BravaVexPlugIn).Assembly);
    }

    /// <summary>Runs a command line as typed, answers and all.</summary>
    public static void Run(string line) => RhinoApp.RunScript(line, true);

    /// <summary>A new untitled model, made active.</summary>
    public static RhinoDoc NewModel()
    {
        Run("_-New _None");
        return RhinoDoc.ActiveDoc!;
    }

    /// <summary>Brings a model to the front, as a click on its window does.</summary>
    public static void Activate(RhinoDoc doc) => RhinoDoc.Activate(doc);

    /// <summary>What the command line has printed since the last call.</summary>
    public static string Printed()
    {
        var text = Output.ToString();
        Output.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>Lets the host's timers run, as its idle loop does, until the condition holds.</summary>
    public static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!done())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Not there in time. The command line said:\n" + Output);
            RhinoApp.Wait();
            Thread.Sleep(10);
        }
    }
}
