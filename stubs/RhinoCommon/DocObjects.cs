// Stand-in for the Rhino host (RhinoCommon), not the real library: document objects and components.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public enum ObjectType { None, Point, PointSet, Curve, Surface, Brep, Mesh, Annotation, InstanceReference, TextDot, Hatch, SubD, Extrusion, Detail, Grip, Phantom }
public enum ActiveSpace { ModelSpace, PageSpace }
public enum ObjectColorSource { ColorFromLayer, ColorFromObject }
public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject }
public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject }
public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject }

public class RhinoObject
{
    private static uint s_serial;
    public Guid Id { get; internal set; }
    public GeometryBase? Geometry { get; internal set; }
    public ObjectAttributes Attributes { get; internal set; } = new();
    public bool IsDeleted { get; internal set; }
    /// <summary>
    /// IsReference is always false in this stub. In RhinoCommon it is true for objects that come
    /// from a worksession reference file.
    /// </summary>
    public bool IsReference => false;
    public bool IsInstanceDefinitionGeometry { get; internal set; }
    public uint RuntimeSerialNumber { get; } = ++s_serial;
    public RhinoDoc? Document { get; internal set; }
    public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
    internal bool Selected;
    public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

    internal static RhinoObject Of(GeometryBase geometry) => geometry switch
    {
        InstanceReferenceGeometry => new InstanceObject(),
        DetailView => new DetailViewObject(),
        _ => new RhinoObject(),
    };
}

public class InstanceObject : RhinoObject
{
    /// <summary>
    /// explodeNested is ignored, so nested references come back unexploded whatever its value.
    /// RhinoCommon explodes them when it is true.
    /// </summary>
    public void Explode(bool explodeNested, out RhinoObject[] pieces, out ObjectAttributes[] attributes, out Transform[] transforms)
    {
        var reference = (InstanceReferenceGeometry)Geometry!;
        pieces = Document?.InstanceDefinitions.Find(reference.ParentIdefId, false)?.GetObjects().ToArray() ?? [];
        attributes = pieces.Select(p => p.Attributes).ToArray();
        transforms = pieces.Select(_ => reference.Xform).ToArray();
    }
}

public class DetailViewObject : RhinoObject
{
    public RhinoViewport Viewport { get; internal set; } = new(null, ViewportType.DetailViewport);
    public DetailView? DetailGeometry => Geometry as DetailView;
    public void CommitChanges() => Document?.Objects.Replace(Id, Geometry!, true);
    /// <summary>
    /// This is an empty body in this stub. RhinoCommon writes pending changes to the detail's
    /// viewport back to the document.
    /// </summary>
    public void CommitViewportChanges() { }
}

public class ObjectAttributes
{
    private NameValueCollection _strings = [];
    public ActiveSpace Space { get; set; }
    public Guid ViewportId { get; set; }
    public Guid ObjectId { get; set; }
    public int LayerIndex { get; set; }
    public string? Name { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; }
    public ObjectPlotColorSource PlotColorSource { get; set; }
    public Color PlotColor { get; set; }
    public ObjectPlotWeightSource PlotWeightSource { get; set; }
    public double PlotWeight { get; set; }
    public ObjectLinetypeSource LinetypeSource { get; set; }
    public int LinetypeIndex { get; set; }

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._strings = new(_strings);
        return copy;
    }

    public NameValueCollection? GetUserStrings() => new(_strings);
    public string? GetUserString(string key) => _strings[key];
    public void SetUserString(string key, string value) => _strings[key] = value;
    public void DeleteAllUserStrings() => _strings.Clear();
}

public class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool ActiveObjects { get; set; } = true;
    public bool ReferenceObjects { get; set; } = true;
    public bool IdefObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public RhinoViewport? ViewportFilter { get; set; }
}

public class InstanceDefinition
{
    internal List<RhinoObject> Objects = [];
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; internal set; }
    public string Name { get; internal set; } = "";
    public string? Description { get; internal set; }
    public bool IsDeleted { get; internal set; }
    /// <summary>
    /// Both flags are fixed at false here, while RhinoCommon reports true for reference and tenuous
    /// instance definitions.
    /// </summary>
    public bool IsReference => false;
    public bool IsTenuous => false;
    public IEnumerable<RhinoObject> GetObjects() => Objects;
}

public class Layer
{
    private Guid _id = Guid.NewGuid(), _parent;
    private string _name = "";
    private Color _color = Color.Black, _plotColor = Color.Black;
    private double _plotWeight;
    private int _linetype = -1;
    private NameValueCollection _strings = [];
    internal RhinoDoc? Doc;

    public Guid Id { get => _id; set => Set(ref _id, value); }
    public int Index { get; internal set; } = -1;
    public string Name { get => _name; set => Set(ref _name, value); }
    public string? FullPath => Doc?.Layers.FirstOrDefault(l => l.Id == _parent) is { } parent ? parent.FullPath + "::" + Name : Name;
    public Guid ParentLayerId { get => _parent; set => Set(ref _parent, value); }
    public bool IsDeleted { get; internal set; }
    public bool IsReference => false;
    /// <summary>
    /// The layer is always visible and unlocked in this stub, and nothing can change that.
    /// RhinoCommon layers can be hidden or locked.
    /// </summary>
    public bool IsVisible => true;
    public bool IsLocked => false;
    public Color Color { get => _color; set => Set(ref _color, value); }
    public Color PlotColor { get => _plotColor; set => Set(ref _plotColor, value); }
    public double PlotWeight { get => _plotWeight; set => Set(ref _plotWeight, value); }
    public int LinetypeIndex { get => _linetype; set => Set(ref _linetype, value); }
    public NameValueCollection? GetUserStrings() => new(_strings);
    public string? GetUserString(string key) => _strings[key];

    public void SetUserString(string key, string? value)
    {
        if (value is null) _strings.Remove(key);
        else _strings[key] = value;
        Doc?.Layers.Raise(Tables.LayerTableEventType.Modified, Index);
    }

    internal Layer Copy()
    {
        var copy = (Layer)MemberwiseClone();
        copy._strings = new(_strings);
        copy.Doc = null;
        return copy;
    }

    private void Set<T>(ref T field, T value)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Doc?.Layers.Raise(Tables.LayerTableEventType.Modified, Index);
    }
}

public abstract class ModelComponent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public int Index { get; internal set; } = -1;
    public bool IsDeleted { get; internal set; }
    public bool IsReference => false;
    internal ModelComponent Copy() => (ModelComponent)MemberwiseClone();
}

public class DimensionStyle : ModelComponent
{
    public DimensionStyle Duplicate() => (DimensionStyle)Copy();
    public bool IsChild => ParentId != Guid.Empty;
    public Guid ParentId { get; internal set; }
    public Font? Font { get; set; }
    public Guid ArrowBlockId1 { get; set; }
    public Guid ArrowBlockId2 { get; set; }
    public Guid LeaderArrowBlockId { get; set; }
}

public class Linetype : ModelComponent
{
    private double[] _segments = [];
    public Linetype() { }
    public Linetype(Linetype other) { Id = other.Id; Name = other.Name; Index = other.Index; _segments = other._segments; }
    public int SegmentCount => _segments.Length;

    public void GetSegment(int index, out double length, out bool isDash)
    {
        length = Math.Abs(_segments[index]);
        isDash = _segments[index] >= 0;
    }

    public void SetSegments(IEnumerable<double> segments) => _segments = segments.ToArray();
}

public class HatchPattern : ModelComponent
{
    private HatchLine[] _lines = [];
    public int HatchLineCount => _lines.Length;
    public HatchLine HatchLineAt(int index) => _lines[index];
    public void SetHatchLines(IEnumerable<HatchLine> lines) => _lines = lines.ToArray();
}

public class HatchLine
{
    private double[] _dashes = [];
    public double Angle { get; set; }
    public Point2d BasePoint { get; set; }
    public Vector2d Offset { get; set; }
    public int DashCount => _dashes.Length;
    public double DashAt(int index) => _dashes[index];
    public void SetDashes(double[] dashes) => _dashes = dashes.ToArray();
}

public class Font
{
    public string QuartetName { get; private init; } = "";
    public bool Bold { get; private init; }
    public bool Italic { get; private init; }
    /// <summary>
    /// This stub always returns a font and never returns null. RhinoCommon returns null when no
    /// installed font matches the quartet.
    /// </summary>
    public static Font? FromQuartetProperties(string quartetName, bool bold, bool italic) =>
        new() { QuartetName = quartetName, Bold = bold, Italic = italic };
}

public class RhinoObjectEventArgs(RhinoObject theObject) : EventArgs
{
    public Guid ObjectId => TheObject.Id;
    public RhinoObject TheObject { get; } = theObject;
}

public class RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) : EventArgs
{
    public RhinoDoc? Document => newObject.Document;
    public Guid ObjectId => newObject.Id;
    public RhinoObject? OldRhinoObject { get; } = oldObject;
}

public class RhinoModifyObjectAttributesEventArgs(RhinoObject rhinoObject) : EventArgs
{
    public RhinoDoc? Document => RhinoObject.Document;
    public RhinoObject RhinoObject { get; } = rhinoObject;
}

public class RhinoObjectSelectionEventArgs(RhinoDoc document) : EventArgs
{
    public RhinoDoc? Document { get; } = document;
}

public class RhinoDeselectAllObjectsEventArgs(RhinoDoc document) : EventArgs
{
    public RhinoDoc? Document { get; } = document;
}

public class ViewportInfo(RhinoViewport viewport)
{
    internal double[] Frustum = (double[])viewport.Frustum.Clone();

    public bool SetFrustum(double left, double right, double bottom, double top, double near, double far)
    {
        Frustum = [left, right, bottom, top, near, far];
        return true;
    }
}
