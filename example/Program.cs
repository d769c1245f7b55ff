// The host's part, on the stand-in host: one untitled model, BravaVex loaded, then command lines from the console.
using Rhino;
using Rhino.Runtime;

HostUtils.Start();
HostUtils.LoadPlugIn(typeof(BravaVex.BravaVexPlugIn).Assembly);
if (args.FirstOrDefault(a => a.StartsWith("/runscript=", StringComparison.OrdinalIgnoreCase)) is { } script)
    RhinoApp.RunScript(script["/runscript=".Length..].Trim('"'), false);
while (!HostUtils.Exiting)
{
    Console.Write("Command: ");
    if (HostUtils.ReadLine() is not { } line) break;
    RhinoApp.RunScript(line, true);
}
HostUtils.Shutdown();
