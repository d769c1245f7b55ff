// Stand-in for the Rhino host (RhinoCommon), not the real library: the host itself and its own editing commands.
using System.Globalization;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.Runtime;

public static class HostUtils
{
    public static bool RunningOnOSX => OperatingSystem.IsMacOS();
    public static bool Exiting { get; private set; }

    public static void Start()
    {
        Eto.Platform.Initialize(new EtoPlatform());
        RhinoDoc.New();
        Add("New", (doc, mode) =>
        {
            // The template answer is read and then dropped, so a new document always starts with
            // only the Default layer and dimension style; Rhino opens the named template.
            if (mode == RunMode.Scripted) RhinoApp.Answer("Template file", false);
            RhinoDoc.New();
            return Result.Success;
        });
        Add("Point", (doc, _) => Added(doc, RhinoApp.Answer("Location of point object", false) is { } text && Parse(text) is { } at ? new Point(at) : null));
        Add("Line", (doc, _) => Added(doc, RhinoApp.Answer("Start of line", false) is { } from && Parse(from) is { } a &&
            RhinoApp.Answer("End of line", false) is { } to && Parse(to) is { } b ? new PolylineCurve([a, b]) : null));
        Add("Layer", (doc, _) =>
        {
            if (RhinoApp.Answer("Layer name", false)?.Trim('"') is not { Length: > 0 } name) return Result.Cancel;
            var index = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Name == name)?.Index ?? doc.Layers.Add(new Layer { Name = name });
            return doc.Layers.SetCurrentLayerIndex(index, true) ? Result.Success : Result.Failure;
        });
        Add("DeleteLayer", (doc, _) =>
        {
            // As the host's layer panel does: the layer goes with the objects on it.
            if (RhinoApp.Answer("Layer name", false)?.Trim('"') is not { Length: > 0 } name ||
                doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Name == name) is not { } layer) return Result.Cancel;
            foreach (var obj in doc.Objects.GetObjectList(new()).Where(o => o.Attributes.LayerIndex == layer.Index)) doc.Objects.Delete(obj, true, true);
            return doc.Layers.Delete(layer.Index, true) ? Result.Success : Result.Failure;
        });
        Add("SelAll", (doc, _) => { doc.Objects.SelectAll(true); return Result.Success; });
        Add("SelNone", (doc, _) => { doc.Objects.SelectAll(false); return Result.Success; });
        Add("Move", (doc, _) =>
        {
            // Moves by one typed x,y,z offset, where Rhino's Move asks for a point to move from
            // and a point to move to.
            if (RhinoApp.Answer("Move by dx,dy,dz", false) is not { } text || Parse(text) is not { } by) return Result.Cancel;
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false))
                doc.Objects.Transform(obj.Id, Transform.Translation(new Vector3d(by)), true);
            return Result.Success;
        });
        Add("Delete", (doc, _) =>
        {
            foreach (var obj in doc.Objects.GetSelectedObjects(false, false)) doc.Objects.Delete(obj, true, true);
            return Result.Success;
        });
        Add("SetCamera", (doc, _) =>
        {
            if (RhinoApp.Answer("Camera location", false) is not { } from || Parse(from) is not { } location ||
                RhinoApp.Answer("Camera target", false) is not { } to || Parse(to) is not { } target) return Result.Cancel;
            doc.Views.ActiveView?.ActiveViewport.SetCameraLocations(target, location);
            return Result.Success;
        });
        Add("Close", (doc, _) => { doc.Close(); return Result.Success; });
        Add("List", (doc, _) => { List(doc); return Result.Success; });
        Add("Exit", (_, _) => { Exiting = true; return Result.Success; });
    }

    public static void LoadPlugIn(Assembly assembly)
    {
        var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))!;
        var error = "";
        if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
        {
            RhinoApp.WriteLine($"Plug-in {assembly.GetName().Name} didn't load: {error}");
            return;
        }
        PlugIn.Loaded.Add(plugIn);
        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) is not null))
        {
            var command = (Command)Activator.CreateInstance(type)!;
            Command.Registered[command.EnglishName] = command;
        }
    }

    public static string? ReadLine() => RhinoApp.ReadLine();

    public static void Shutdown()
    {
        foreach (var plugIn in PlugIn.Loaded) plugIn.OnShutdown();
        PlugIn.Loaded.Clear();
    }

    private static void Add(string name, Func<RhinoDoc, RunMode, Result> run) => Command.Registered[name] = new HostCommand(name, run);

    /// <summary>
    /// Takes exactly three comma-separated invariant-culture numbers; Rhino's point prompts also
    /// accept other forms, such as x,y with a z of zero.
    /// </summary>
    private static Point3d? Parse(string text)
    {
        var parts = text.Split(',');
        return parts.Length == 3 && parts.All(p => double.TryParse(p, CultureInfo.InvariantCulture, out _))
            ? new Point3d(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture))
            : null;
    }

    private static Result Added(RhinoDoc doc, GeometryBase? geometry)
    {
        if (geometry is null) return Result.Cancel;
        RhinoApp.WriteLine($"Added {doc.Objects.Add(geometry, doc.CreateDefaultAttributes())}.");
        return Result.Success;
    }

    private static void List(RhinoDoc active)
    {
        foreach (var doc in RhinoDoc.OpenDocuments())
            RhinoApp.WriteLine($"Model {doc.RuntimeSerialNumber}: {doc.Name ?? "(untitled)"}{(doc == active ? " (active)" : "")}");
        foreach (var layer in active.Layers.Where(l => !l.IsDeleted))
            RhinoApp.WriteLine($"  Layer {layer.FullPath}{(layer.Index == active.Layers.CurrentLayerIndex ? " (current)" : "")}");
        foreach (var obj in active.Objects.GetObjectList(new()).Concat(active.Views.GetPageViews().SelectMany(p => p.GetDetailViews())))
            RhinoApp.WriteLine($"  {obj.ObjectType} {obj.Id} on {active.Layers.FindIndex(obj.Attributes.LayerIndex)?.Name}: {obj.Geometry?.GetBoundingBox(true)}{(obj.Selected ? " (selected)" : "")}");
        if (active.Views.ActiveView?.ActiveViewport is { } viewport)
            RhinoApp.WriteLine($"  Camera at {viewport.CameraLocation} looking at {viewport.CameraTarget}");
        foreach (var drawn in active.Views.LastFrame)
            RhinoApp.WriteLine($"  Drawn: {drawn}");
    }

    private sealed class HostCommand(string name, Func<RhinoDoc, RunMode, Result> run) : Command
    {
        public override string EnglishName => name;
        protected internal override Result RunCommand(RhinoDoc doc, RunMode mode) => run(doc, mode);
    }
}
