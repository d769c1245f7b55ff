// Stand-in for the Rhino host (RhinoCommon), not the real library: the document, kept in memory.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public enum UnitSystem { None, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

public partial class RhinoDoc
{
    private static readonly List<RhinoDoc> s_open = [];
    private static uint s_serial;
    private double _absolute = 0.001, _angle = Math.PI / 180, _relative = 0.01;

    private RhinoDoc()
    {
        Objects = new(this);
        Views = new(this);
        Layers = new(this);
        InstanceDefinitions = new(this);
        DimStyles = new(this);
        Linetypes = new(this);
        HatchPatterns = new(this);
        Strings = new(this);
        Layers.Add(new Layer { Name = "Default" });
        DimStyles.SetCurrent(DimStyles.Add(new DimensionStyle { Name = "Default" }, false), true);
        Modified = false;
    }

    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
    public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
    public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;
    public static event EventHandler<DocumentEventArgs>? DocumentPropertiesChanged;
    public static event EventHandler<UserStringChangedArgs>? UserStringChanged;
    public static event EventHandler<RhinoObjectSelectionEventArgs>? SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs>? DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs>? DeselectAllObjects;
    public static event EventHandler<DocumentEventArgs>? CloseDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;

    public static RhinoDoc? ActiveDoc { get; private set; }
    public static IEnumerable<RhinoDoc> OpenDocuments() => s_open.ToArray();

    public uint RuntimeSerialNumber { get; } = ++s_serial;
    /// <summary>
    /// Name and Path are always null, since nothing here is ever saved or opened; RhinoCommon
    /// returns them once the document has a file.
    /// </summary>
    public string? Name => null;
    public string? Path => null;
    public bool Modified { get; private set; }
    public ObjectTable Objects { get; }
    public ViewTable Views { get; }
    public LayerTable Layers { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public DimStyleTable DimStyles { get; }
    public LinetypeTable Linetypes { get; }
    public HatchPatternTable HatchPatterns { get; }
    public StringTable Strings { get; }
    public UnitSystem ModelUnitSystem { get; private set; } = UnitSystem.Millimeters;
    public UnitSystem PageUnitSystem { get; private set; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get => _absolute; set { _absolute = value; PropertiesChanged(); } }
    public double ModelAngleToleranceRadians { get => _angle; set { _angle = value; PropertiesChanged(); } }
    public double ModelRelativeTolerance { get => _relative; set { _relative = value; PropertiesChanged(); } }
    public double PageAbsoluteTolerance => 0.01;

    /// <summary>
    /// The scale flag is ignored and no objects are rescaled; RhinoCommon scales the model when it
    /// is true.
    /// </summary>
    public void AdjustModelUnitSystem(UnitSystem unitSystem, bool scale) { ModelUnitSystem = unitSystem; PropertiesChanged(); }
    public void AdjustPageUnitSystem(UnitSystem unitSystem, bool scale) { PageUnitSystem = unitSystem; PropertiesChanged(); }
    public ObjectAttributes CreateDefaultAttributes() => new() { LayerIndex = Layers.CurrentLayerIndex };
    /// <summary>
    /// Does nothing, since this stub keeps no undo records to clear.
    /// </summary>
    public void ClearUndoRecords(bool purgeDeletedObjects) { }

    internal static RhinoDoc New()
    {
        var doc = new RhinoDoc();
        s_open.Add(doc);
        Activate(doc);
        return doc;
    }

    internal static void Activate(RhinoDoc? doc)
    {
        ActiveDoc = doc;
        if (doc is not null) ActiveDocumentChanged?.Invoke(null, new(doc));
    }

    internal void Close()
    {
        CloseDocument?.Invoke(null, new(this));
        s_open.Remove(this);
        if (ActiveDoc == this) Activate(s_open.LastOrDefault());
    }

    private void PropertiesChanged()
    {
        Modified = true;
        DocumentPropertiesChanged?.Invoke(null, new(this));
    }

    public class UserStringChangedArgs(RhinoDoc document) : EventArgs
    {
        public RhinoDoc? Document { get; } = document;
    }
}

public class DocumentEventArgs(RhinoDoc document) : EventArgs
{
    public RhinoDoc? Document { get; } = document;
    public uint DocumentSerialNumber => Document!.RuntimeSerialNumber;
}

public class PersistentSettings
{
    private readonly Dictionary<string, object> _values = [];
    public string GetString(string key, string defaultValue) => _values.GetValueOrDefault(key) as string ?? defaultValue;
    public void SetString(string key, string value) => _values[key] = value;

    public bool TryGetInteger(string key, out int value)
    {
        value = _values.GetValueOrDefault(key) is int found ? found : 0;
        return _values.ContainsKey(key);
    }

    public void SetInteger(string key, int value) => _values[key] = value;
}
