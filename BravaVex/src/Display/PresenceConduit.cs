using System.Collections.Generic;
using System.Drawing;
using BravaVex.Sync;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BravaVex.Display;

/// <summary>
/// Shows, in your own viewport, what each other participant has selected. The
/// object itself is washed and outlined in their color, with a mark of the
/// same color wherever their camera is. What has no surface to outline, such
/// as text and annotation, falls back to its bounding box.
/// </summary>
internal sealed class PresenceConduit : DisplayConduit
{
    /// <summary>Past this the outlines go and a bounding box says the same thing cheaper.</summary>
    private const int MaxOutlines = 500;

    /// <summary>Past this many selected things, one name is shown over all of them.</summary>
    private const int MaxTags = 3;

    /// <summary>How far above the thing's top its name label sits, in pixels.</summary>
    private const float TagLift = 12f;

    /// <summary>How wide a character is taken as when sizing a name's panel.</summary>
    private const float TagLetterWidth = 8f;

    /// <summary>Room around the text, in pixels: added to a panel's width, and half of it to its height.</summary>
    private const int TagPadding = 16;

    /// <summary>How transparent the wash over what they have selected is.</summary>
    private const double FillTransparency = 0.6;

    /// <summary>How thick the outlines are drawn, in pixels.</summary>
    private const int EdgeThickness = 3;

    /// <summary>Height taken for the text of a panel, in pixels, before the padding.</summary>
    private const float TagHeight = 12;

    private readonly SyncSession _Session;

    private List<Highlight> _Highlights = new();

    /// <summary>
    /// Each selected object's shape, built once and kept until the object
    /// changes, so a frame does not rebuild meshes and edges.
    /// </summary>
    private readonly Dictionary<Guid, Shape> _Shapes = new();

    public PresenceConduit(SyncSession Session) => _Session = Session;

    /// <summary>
    /// The highlights are fetched here rather than when the screen is drawn,
    /// so a repaint only draws what is already known.
    /// </summary>
    public void Refresh(Core.Client.SyncClient Client, RhinoDocAdapter Adapter)
    {
        RhinoDoc? Doc = Adapter.Document;
        List<Highlight> Fetched = [];
        // Everything a frame needs is gathered here, one highlight per user plus one per sheet
        // they selected on.
        foreach (Core.Client.RemoteUser User in Client.Users)
        {
            Core.Protocol.CameraInfo? Camera = User.Camera;
            // The activity is added after a dot only when there is one, so a quiet user's label is
            // just the name.
            string What = User.Activity.Length > 0 ? " · " + User.Activity : "";
            Highlight H = new()
            {
                Name = User.Info.Name,
                Color = SyncController.ColorOf(User.Info),
                Label = User.Info.Name + What,
                ClientId = User.Info.ClientId,
                FollowsMe = SyncSession.LooksThrough(Client, User, Client.ClientId),
                Fill = new DisplayMaterial(SyncController.ColorOf(User.Info), FillTransparency),
                Eye = Camera is null ? null
                    : Camera.IsPerspective ? new Point3d(Camera.Location.X, Camera.Location.Y, Camera.Location.Z)
                                           : new Point3d(Camera.Target.X, Camera.Target.Y, Camera.Target.Z),
                Target = Camera is { IsPerspective: true }
                    ? new Point3d(Camera.Target.X, Camera.Target.Y, Camera.Target.Z)
                    : null,
            };

            Dictionary<Guid, Highlight> Pages = [];
            foreach (Guid Sent in User.Selection)
            {
                // Ids arrive in the sender's terms and are mapped to this document's before
                // lookup; missing or deleted objects are skipped.
                RhinoObject? Object = Doc?.Objects.FindId(Adapter.ToLocalObjectId(Sent));
                if (Object?.Geometry is null || Object.IsDeleted)
                    continue;

                // What is selected on a sheet belongs to that sheet, so it gets
                // a highlight of its own to be drawn in the matching page view,
                // and goes unseen in the model.
                Highlight To = H;
                if (Object.Attributes.Space == ActiveSpace.PageSpace)
                {
                    Guid PageId = Object.Attributes.ViewportId;
                    // One highlight per sheet, made on its first object and reused for the rest;
                    // it copies the user's fields but not the selection.
                    if (!Pages.TryGetValue(PageId, out To!))
                        Pages[PageId] = To = new Highlight
                        {
                            Name = H.Name, Color = H.Color, Label = H.Label,
                            ClientId = H.ClientId, FollowsMe = H.FollowsMe, Fill = H.Fill,
                            Page = PageId,
                        };
                }

                // Outlines stop at the cap, but boxes keep growing, so the union box still covers
                // everything selected.
                if (To.Outlines.Count < MaxOutlines)
                    To.Outlines.Add(Object.Id);
                BoundingBox Box = Object.Geometry.GetBoundingBox(accurate: false);
                To.Boxes.Add(Box);
                // BoundingBox is a struct, so the union is made on a copy and stored back.
                BoundingBox All = To.Box;
                All.Union(Box);
                To.Box = All;
            }
            // More than a few selected things and one name over all of them
            // says it, where a row of names would only be noise.
            foreach (Highlight It in Pages.Values.Prepend(H))
            {
                // Clearing the per-item boxes is what tells the drawing pass to put one name over
                // the union box instead.
                if (It.Boxes.Count > MaxTags)
                    It.Boxes.Clear();
                Fetched.Add(It);
            }
        }
        // Swapped in whole, so a repaint never sees a half-built list.
        _Highlights = Fetched;

        // Anything nobody has selected any more ceases to be worth the memory.
        HashSet<Guid> Held = _Highlights.SelectMany(H => H.Outlines).ToHashSet();
        // Keys are copied to a list first because the dictionary cannot be changed while it is
        // enumerated.
        foreach (Guid Id in _Shapes.Keys.Where(Id => !Held.Contains(Id)).ToList())
            _Shapes.Remove(Id);
    }

    /// <summary>Drops every kept shape, so each is built again when next drawn.</summary>
    public void ForgetShapes() => _Shapes.Clear();

    // The eyes may lie outside the model, so they are added to the box the
    // view is clipped to.
    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        // Page views show no eyes, so they have nothing to add.
        if (!IsSessionView(e.Display.Viewport) || PageOf(e.Display.Viewport) != Guid.Empty)
            return;
        foreach (Highlight H in _Highlights)
            if (H.Eye is { } At && ShowsEye(H))
                e.IncludeBoundingBox(new BoundingBox(At, At));
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        // Only views of the session's own document show anyone.
        if (!IsSessionView(e.Viewport))
            return;

        DisplayPipeline Display = e.Display;
        RhinoDoc? Doc = e.RhinoDoc;
        Guid Page = PageOf(e.Viewport);
        foreach (Highlight H in _Highlights)
        {
            // A model view has an empty page id, so only model-space highlights match it, and each
            // sheet only its own.
            if (H.Page != Page)
                continue; // theirs to be seen on another sheet or in the model
            foreach (Guid Id in H.Outlines)
            {
                Shape? Shape = ShapeOf(Doc, Id);
                if (Shape is not null)
                    DrawShape(Display, Shape, H);
            }

            // At the cap the outlines shown are incomplete, so the box marks the whole selection
            // as well.
            if (H.Box.IsValid && H.Outlines.Count >= MaxOutlines)
                Display.DrawBox(H.Box, H.Color, 2);

            if (H.Eye is { } EyePoint && ShowsEye(H))
            {
                Display.DrawPoint(EyePoint, PointStyle.Circle, 7, H.Color);
                if (H.Target is { } Aim)
                    Display.DrawLine(new Line(EyePoint, Aim), Color.FromArgb(110, H.Color), 1);
            }
        }

        // Names last, after everything else is flushed, so no geometry is
        // drawn over one.
        Display.Flush();

        foreach (Highlight H in _Highlights)
        {
            if (H.Page != Page)
                continue;
            // Overlap is checked only among one person's names; different people's names may still
            // overlap.
            List<RectangleF> Placed = [];
            if (H.Box.IsValid)
            {
                // A name over each thing they selected, or one over all of
                // them when there were too many for that.
                if (H.Boxes.Count == 0)
                    Tag(e.Viewport, Display, TopOf(H.Box), H, Placed);
                foreach (BoundingBox Item in H.Boxes)
                    Tag(e.Viewport, Display, TopOf(Item), H, Placed);
            }
            else if (H.Eye is { } AtEye && ShowsEye(H))
            {
                Tag(e.Viewport, Display, AtEye, H, Placed);
            }
        }
    }

    /// <summary>
    /// Draws their name above a point, unless it would overlap one of theirs
    /// already placed.
    /// </summary>
    private static void Tag(RhinoViewport Viewport, DisplayPipeline Display, Point3d At,
        Highlight H, List<RectangleF> Placed)
    {
        // Points behind the camera or off screen would map to meaningless client coordinates.
        if (!Viewport.IsVisible(At))
            return;
        Point2d Screen = Viewport.WorldToClient(At);
        // Scaled by the screen's pixel size, so a panel measures alike on
        // high-DPI screens.
        float SizeMultiplier = Eto.Forms.Screen.PrimaryScreen?.LogicalPixelSize ?? 1f;
        float X = (float)Screen.X, Y = (float)Screen.Y - TagLift * SizeMultiplier;
        // Example: a 10-character label is (10 × 8 + 16) = 96 pixels wide and (12 + 8) = 20 high
        // at scale 1.
        float PanelWidth = (H.Label.Length * TagLetterWidth + TagPadding) * SizeMultiplier;
        float PanelHeight = (TagHeight + TagPadding / 2f) * SizeMultiplier;
        RectangleF Panel = new(X - PanelWidth / 2f, Y - PanelHeight / 2f, PanelWidth, PanelHeight);
        // Overlapping names of one person would hide each other; the first
        // placed one stays.
        if (Placed.Any(R => R.IntersectsWith(Panel)))
            return;
        Placed.Add(Panel);
        Display.DrawDot(X, Y, H.Label, H.Color, Color.White);
    }

    private static Point3d TopOf(BoundingBox Box) =>
        new((Box.Min.X + Box.Max.X) / 2, (Box.Min.Y + Box.Max.Y) / 2, Box.Max.Z);

    /// <summary>
    /// The page a view shows, or empty for a model view.
    /// </summary>
    private static Guid PageOf(RhinoViewport Viewport) =>
        Viewport.ViewportType == ViewportType.PageViewMainViewport ? Viewport.Id : Guid.Empty;

    /// <summary>
    /// No eye for the one you follow, nor for anyone following you: their
    /// camera is yours then.
    /// </summary>
    private bool ShowsEye(Highlight H) =>
        H.ClientId != _Session.Following && !H.FollowsMe;

    /// <summary>
    /// Views of other open documents belong to no session and fail this test.
    /// </summary>
    private bool IsSessionView(RhinoViewport? Viewport) =>
        Viewport?.ParentView?.Document?.RuntimeSerialNumber is { } Serial
        && Serial == _Session.Adapter.DocumentSerial;

    /// <summary>
    /// What an object needs to be drawn as the thing is instead of its bounding
    /// box, built once and kept until the object changes. A block instance is
    /// exploded and its pieces moved into place.
    /// </summary>
    private Shape? ShapeOf(RhinoDoc? Doc, Guid Id)
    {
        RhinoObject? Object = Doc?.Objects.FindId(Id);
        if (Object?.Geometry is not { } Geometry || Object.IsDeleted)
            return null;
        // A changed object gets a new runtime serial, so a kept shape with an old serial is
        // rebuilt.
        if (_Shapes.TryGetValue(Id, out Shape? Kept) && Kept.Serial == Object.RuntimeSerialNumber)
            return Kept;

        Shape Built = new() { Serial = Object.RuntimeSerialNumber };
        if (Object is InstanceObject { } BlockRef)
        {
            // Pieces come untransformed; each copy is moved by its own transform, and a failed
            // move drops that piece.
            BlockRef.Explode(true, out RhinoObject[] Pieces, out _, out Transform[] Transforms);
            for (int I = 0; I < Pieces.Length; I++)
            {
                GeometryBase? Copy = Pieces[I].Geometry?.Duplicate();
                if (Copy is not null && Copy.Transform(Transforms[I]))
                    Add(Built, Copy);
            }
        }
        else
            Add(Built, Geometry);
        // Normals are needed for shaded drawing of the appended meshes; an empty mesh is harmless
        // here.
        Built.ClosedFill.Normals.ComputeNormals();
        Built.OpenFill.Normals.ComputeNormals();
        _Shapes[Id] = Built;
        return Built;
    }

    private static void Add(Shape Shape, GeometryBase Geometry)
    {
        switch (Geometry)
        {
            case Curve Curve:
                Shape.Edges.Add(Curve);
                break;
            case Extrusion Extruded:
                // An extrusion is drawn as the brep it makes.
                if (Extruded.ToBrep() is { } ExtrudedBrep)
                    AddBrep(Shape, ExtrudedBrep);
                break;
            case Brep Brep:
                AddBrep(Shape, Brep);
                break;
            case Mesh Mesh:
                (Mesh.IsClosed ? Shape.ClosedFill : Shape.OpenFill).Append(Mesh);
                Shape.MeshWires.Add(Mesh);
                break;
            case SubD Cage:
                // Faces from the SubD smoothed a couple of levels; the wires
                // are the SubD's own.
                if (Mesh.CreateFromSubD(Cage, 2) is { } Subdivided)
                    (Subdivided.IsClosed ? Shape.ClosedFill : Shape.OpenFill).Append(Subdivided);
                Shape.SubDWires.Add(Cage);
                break;
            case Rhino.Geometry.Point Single:
                Shape.Points.Add(Single.Location);
                break;
            default:
                // Text and annotation have no surface at all: only their box
                // can be said about their place.
                Shape.Boxes.Add(Geometry.GetBoundingBox(accurate: false));
                break;
        }
    }

    private static void AddBrep(Shape Shape, Brep Brep)
    {
        // Meshing can fail and return null; the edges are still added so the brep is at least
        // outlined.
        Mesh[]? Faces = Mesh.CreateFromBrep(Brep, MeshingParameters.FastRenderMesh);
        if (Faces is not null)
            (Brep.IsSolid ? Shape.ClosedFill : Shape.OpenFill).Append(Faces);
        Shape.Edges.AddRange(Brep.DuplicateEdgeCurves(nakedOnly: false));
    }

    private static void DrawShape(DisplayPipeline Display, Shape Shape, Highlight H)
    {
        if (Shape.ClosedFill.Faces.Count > 0)
        {
            // Watered down over what they have selected, solids only from
            // outside: anything whose back they see through would otherwise
            // read as a second wall rather than the first one's color.
            Display.PushCullFaceMode(CullFaceMode.DrawFrontFaces);
            Display.DrawMeshShaded(Shape.ClosedFill, H.Fill);
            Display.PopCullFaceMode();
        }
        if (Shape.OpenFill.Faces.Count > 0)
            Display.DrawMeshShaded(Shape.OpenFill, H.Fill);

        foreach (Curve Edge in Shape.Edges)
            Display.DrawCurve(Edge, H.Color, EdgeThickness);
        foreach (Mesh Wire in Shape.MeshWires)
            Display.DrawMeshWires(Wire, H.Color, EdgeThickness);
        foreach (SubD Cage in Shape.SubDWires)
            Display.DrawSubDWires(Cage, H.Color, EdgeThickness);
        foreach (Point3d Loose in Shape.Points)
            Display.DrawPoint(Loose, PointStyle.X, 6, H.Color);
        foreach (BoundingBox Box in Shape.Boxes)
            Display.DrawBox(Box, H.Color, EdgeThickness);
    }

    private sealed class Highlight
    {
        public required string Name { get; init; }
        public required Color Color { get; init; }
        public required string Label { get; init; }
        public Point3d? Eye { get; init; }
        public Point3d? Target { get; init; }
        public Guid ClientId { get; init; }
        public Guid Page { get; init; }

        /// <summary>They follow your view, so their camera is yours.</summary>
        public bool FollowsMe { get; init; }
        public required DisplayMaterial Fill { get; init; }
        public List<Guid> Outlines { get; } = [];
        public BoundingBox Box { get; set; } = BoundingBox.Empty;
        public List<BoundingBox> Boxes { get; } = [];
    }

    /// <summary>
    /// One object's shape as the screen is given it, computed once: its faces
    /// split into closed and open, its edges and wires, its points, and boxes
    /// for what could not be outlined. Kept for as long as the object does not
    /// change.
    /// </summary>
    private sealed class Shape
    {
        public required uint Serial { get; init; }
        public Mesh ClosedFill { get; } = new();
        public Mesh OpenFill { get; } = new();
        public List<Curve> Edges { get; } = [];
        public List<Mesh> MeshWires { get; } = [];
        public List<SubD> SubDWires { get; } = [];
        public List<Point3d> Points { get; } = [];
        public List<BoundingBox> Boxes { get; } = [];
    }
}
