// Stand-in for the Rhino host (RhinoCommon), not the real library: views and drawing, recorded as text.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum ViewportType { StandardModelingViewport, PageViewMainViewport, DetailViewport }
public enum PointStyle { Circle, X }
public enum CullFaceMode { DrawAll, DrawFrontFaces }
public enum DefinedViewportProjection { Top }

public class DisplayConduit
{
    internal static readonly List<DisplayConduit> Enabled_ = [];

    public bool Enabled
    {
        get => Enabled_.Contains(this);
        set { Enabled_.Remove(this); if (value) Enabled_.Add(this); }
    }

    protected internal virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected internal virtual void DrawForeground(DrawEventArgs e) { }
}

public class CalculateBoundingBoxEventArgs(DisplayPipeline display) : EventArgs
{
    internal BoundingBox Box = BoundingBox.Empty;
    public DisplayPipeline Display { get; } = display;
    public void IncludeBoundingBox(BoundingBox box) => Box.Union(box);
}

public class DrawEventArgs(DisplayPipeline display, RhinoDoc? doc) : EventArgs
{
    public DisplayPipeline Display { get; } = display;
    public RhinoViewport Viewport => Display.Viewport;
    public RhinoDoc? RhinoDoc { get; } = doc;
}

public class DisplayPipeline(RhinoViewport viewport)
{
    internal readonly List<string> Record = [];
    public RhinoViewport Viewport { get; } = viewport;
    /// <summary>
    /// Every draw call here only appends a text line naming the shape and its RGB color to Record,
    /// and drops thickness, size and text color. RhinoCommon's pipeline renders into the viewport.
    /// </summary>
    private void Add(string what, Color color) => Record.Add($"{what} in #{color.ToArgb() & 0xFFFFFF:X6}");
    public void DrawBox(BoundingBox box, Color color, int thickness) => Add($"box {box}", color);
    public void DrawPoint(Point3d point, PointStyle style, int size, Color color) => Add($"{style} point at {point}", color);
    public void DrawLine(Line line, Color color, int thickness) => Add($"line {line.From} to {line.To}", color);
    public void DrawCurve(Curve curve, Color color, int thickness) => Add($"curve {curve.GetBoundingBox(false)}", color);
    public void DrawMeshWires(Mesh mesh, Color color, int thickness) => Add("mesh wires", color);
    public void DrawSubDWires(SubD subd, Color color, int thickness) => Add("SubD wires", color);
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Add($"shaded mesh of {mesh.Faces.Count} faces", material.Color);
    public void DrawDot(float x, float y, string text, Color color, Color textColor) => Add($"dot \"{text}\" at {x:0},{y:0}", color);
    /// <summary>
    /// The cull-mode push and pop and Flush have empty bodies in this stub. RhinoCommon's pipeline
    /// acts on the face-culling state and on pending drawing.
    /// </summary>
    public void PushCullFaceMode(CullFaceMode mode) { }
    public void PopCullFaceMode() { }
    public void Flush() { }
}

public class DisplayMaterial(Color color, double transparency)
{
    internal Color Color = color;
}

public class DisplayModeDescription
{
    public Guid Id { get; private init; }
    /// <summary>
    /// This stub returns a new description for any id and never returns null. RhinoCommon returns
    /// null for an id that matches no display mode.
    /// </summary>
    public static DisplayModeDescription? GetDisplayMode(Guid id) => new() { Id = id };
}

public class RhinoViewport(RhinoView? parent, ViewportType type)
{
    internal double[] Frustum = [-50, 50, -40, 40, 0.1, 1000];
    public Guid Id { get; } = Guid.NewGuid();
    public ViewportType ViewportType { get; } = type;
    public RhinoView? ParentView { get; } = parent;
    public bool IsPerspectiveProjection { get; private set; } = type == ViewportType.StandardModelingViewport;
    public double Camera35mmLensLength { get; set; } = 50;
    public Point3d CameraLocation { get; private set; } = type == ViewportType.StandardModelingViewport ? new(40, -60, 40) : new(0, 0, 100);
    public Point3d CameraTarget { get; private set; }
    public Vector3d CameraUp { get; set; } = type == ViewportType.StandardModelingViewport ? Vector3d.ZAxis : new(0, 1, 0);
    public DisplayModeDescription? DisplayMode { get; set; }

    /// <summary>
    /// The symmetric argument is ignored in this stub, while RhinoCommon uses it to shape the new
    /// frustum.
    /// </summary>
    public void ChangeToPerspectiveProjection(bool symmetric, double lensLength) { IsPerspectiveProjection = true; Camera35mmLensLength = lensLength; }
    public void ChangeToParallelProjection(bool symmetric) => IsPerspectiveProjection = false;
    public void SetCameraLocations(Point3d target, Point3d location) { CameraTarget = target; CameraLocation = location; }
    /// <summary>
    /// Only the frustum is copied, and updateTargetLocation is ignored. RhinoCommon takes the
    /// camera from the ViewportInfo as well.
    /// </summary>
    public void SetViewProjection(ViewportInfo info, bool updateTargetLocation) => Frustum = (double[])info.Frustum.Clone();

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far)
    {
        (left, right, bottom, top, near, far) = (Frustum[0], Frustum[1], Frustum[2], Frustum[3], Frustum[4], Frustum[5]);
        return true;
    }

    public bool IsVisible(Point3d point) => !IsPerspectiveProjection || Depth(point) > 0;

    // The client area is taken as 1000 by 800 pixels.
    public Point2d WorldToClient(Point3d point)
    {
        var direction = CameraTarget - CameraLocation;
        direction.Unitize();
        var right = Cross(direction, CameraUp);
        right.Unitize();
        var up = Cross(right, direction);
        var offset = point - CameraLocation;
        double x = Dot(offset, right), y = Dot(offset, up);
        double scale = IsPerspectiveProjection ? Camera35mmLensLength / 36 * 1000 / Math.Max(Depth(point), 1e-9) : 1000 / (Frustum[1] - Frustum[0]);
        return new(500 + x * scale, 400 - y * scale);
    }

    private double Depth(Point3d point)
    {
        var direction = CameraTarget - CameraLocation;
        direction.Unitize();
        return Dot(point - CameraLocation, direction);
    }

    private static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static Vector3d Cross(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}

public class RhinoView
{
    private static uint s_serial;

    internal RhinoView(RhinoDoc doc, ViewportType type)
    {
        Document = doc;
        MainViewport = new(this, type);
    }

    public RhinoDoc? Document { get; }
    public RhinoViewport MainViewport { get; }
    public RhinoViewport ActiveViewport => MainViewport;
    public uint RuntimeSerialNumber { get; } = ++s_serial;

    public void Redraw()
    {
        if (Document is not { Views.RedrawEnabled: true } doc) return;
        var pipeline = new DisplayPipeline(ActiveViewport);
        foreach (var conduit in DisplayConduit.Enabled_.ToList())
        {
            var box = new CalculateBoundingBoxEventArgs(pipeline);
            conduit.CalculateBoundingBox(box);
            if (box.Box.IsValid) pipeline.Record.Add($"bounding box {box.Box}");
            conduit.DrawForeground(new DrawEventArgs(pipeline, doc));
        }
        doc.Views.LastFrame = pipeline.Record;
    }
}

public class RhinoPageView : RhinoView
{
    internal RhinoPageView(RhinoDoc doc, string name, double width, double height) : base(doc, ViewportType.PageViewMainViewport) =>
        (PageName, PageWidth, PageHeight) = (name, width, height);

    public string? PageName { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }

    public int PageNumber
    {
        get => Array.IndexOf(Document!.Views.GetPageViews(), this);
        set => Document!.Views.Renumber(this, value);
    }

    public bool Close() => Document!.Views.Close(this);

    public IEnumerable<DetailViewObject> GetDetailViews() =>
        Document!.Objects.GetObjectList(new() { ViewportFilter = MainViewport }).OfType<DetailViewObject>().Where(d => d.Attributes.ViewportId == MainViewport.Id);

    public DetailViewObject? AddDetailView(string name, Point2d corner0, Point2d corner1, DefinedViewportProjection projection)
    {
        var attributes = new ObjectAttributes { Name = name, Space = ActiveSpace.PageSpace, ViewportId = MainViewport.Id, LayerIndex = Document!.Layers.CurrentLayerIndex };
        var geometry = new DetailView { Corner0 = new(corner0.X, corner0.Y, 0), Corner1 = new(corner1.X, corner1.Y, 0) };
        return Document.Objects.FindId(Document.Objects.Add(geometry, attributes)) as DetailViewObject;
    }
}

public class ViewTable
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoView> _views = [];
    private RhinoView? _active;
    internal List<string> LastFrame = [];

    internal ViewTable(RhinoDoc doc)
    {
        _doc = doc;
        _views.Add(_active = new RhinoView(doc, ViewportType.StandardModelingViewport));
    }

    public bool RedrawEnabled { get; set; } = true;
    public RhinoView? ActiveView { get => _active; set => _active = value; }
    public void Redraw() => _active?.Redraw();
    public RhinoView? Find(Guid id) => _views.FirstOrDefault(v => v.MainViewport.Id == id);
    public RhinoPageView[] GetPageViews() => _views.OfType<RhinoPageView>().ToArray();

    public RhinoPageView? AddPageView(string name, double width, double height)
    {
        var page = new RhinoPageView(_doc, name, width, height);
        _views.Add(page);
        _active = page;
        return page;
    }

    internal void Renumber(RhinoPageView page, int number)
    {
        var pages = GetPageViews().ToList();
        pages.Remove(page);
        pages.Insert(Math.Clamp(number, 0, pages.Count), page);
        _views.RemoveAll(v => v is RhinoPageView);
        _views.AddRange(pages);
    }

    internal bool Close(RhinoPageView page)
    {
        if (!_views.Remove(page)) return false;
        if (_active == page) _active = _views[0];
        return true;
    }
}
