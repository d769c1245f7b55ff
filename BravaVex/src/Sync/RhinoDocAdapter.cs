/*
 * Connects one Rhino document to a sync session. Rhino document and command events for objects,
 * layers, blocks, settings and user strings, plus edits the plug-in links report, become dirty
 * record keys marked on the attached SyncClient; pages and styles have no usable events, so each
 * presence poll compares them with stored encodings. The client reads local state through
 * EnumerateKeys and Read, which encode content with session ids and list the keys each record
 * refers to. Incoming changes arrive as BeginApply, one Apply per change, then EndApply, with the
 * _applying flag keeping the adapter's own writes from being reported back. An IdMap translates
 * local ids to session ids per record kind, and objects whose block or page has not arrived are
 * parked until it does.
 */
using System.Collections;
using BravaVex.Core.Client;
using BravaVex.Core.Protocol;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace BravaVex.Sync;

/// <summary>
/// The adapter passes itself as `this` to the PayloadCodec and StyleCodec encoders, which reach
/// session ids through it; all the state below belongs to the one document whose runtime serial is
/// captured at construction.
/// </summary>
internal sealed class RhinoDocAdapter : IDocumentAdapter, PayloadCodec.ISessionIds
{
    /// <summary>
    /// The settings record has a fixed id, the same in every copy, so each participant's settings
    /// land on one record. Read answers only for this exact key among settings keys.
    /// </summary>
    public static readonly RecordKey SettingsKey = new(RecordKind.DocumentSettings, new Guid("5b0d7c3e-2f1a-4e8b-9c6d-3a7f1e2b4c5d"));
    private static readonly RecordKind[] StyleKinds = [RecordKind.Linetype, RecordKind.HatchPattern, RecordKind.AnnotationStyle];
    private readonly RhinoDoc _doc;
    private readonly uint _docSerial;
    /// <summary>
    /// Two-way table between local ids and session ids for each RecordKind; every key sent to or
    /// taken from the client goes through it.
    /// </summary>
    private readonly IdMap _ids = new();
    /// <summary>
    /// Local ids edited here since undo was last cleared. An incoming change to any of them sets
    /// _clearUndo, and ClearUndo empties all four sets.
    /// </summary>
    private readonly HashSet<Guid> _touchedObjects = [];
    private readonly HashSet<Guid> _touchedLayers = [];
    private readonly HashSet<Guid> _touchedBlocks = [];
    private readonly HashSet<Guid> _touchedPlugInData = [];
    /// <summary>
    /// Plug-in ids already reported as having no link, so that notice is raised once per plug-in
    /// rather than once per change.
    /// </summary>
    private readonly HashSet<Guid> _missingPlugIns = [];
    /// <summary>
    /// Filled at Attach from PlugInLink.FindAll; a link whose Connect throws is removed and takes
    /// no further part.
    /// </summary>
    private List<PlugInLink> _links = [];
    /// <summary>
    /// Names the session wants for a local layer or block but which another item holds here. Read
    /// sends the wanted name instead of the " (2)" variant, and EndApply retries the rename.
    /// </summary>
    private readonly Dictionary<Guid, string> _wantedLayerNames = [];
    private readonly Dictionary<Guid, string> _wantedBlockNames = [];
    /// <summary>
    /// Local layers already bound to a session layer. Name adoption skips them, so each local layer
    /// is claimed at most once; they are also preferred when the current layer must move.
    /// </summary>
    private readonly HashSet<Guid> _adoptedLayers = [];
    /// <summary>
    /// Parked object changes, keyed first by the session id of the block or page they need, then by
    /// the object's session id, so a later change for the same object replaces the earlier one.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<Guid, Change>> _waitingObjects = [];
    /// <summary>
    /// Last layout encoding per page main-viewport id, which CheckLayouts compares byte for byte to
    /// detect page edits and closed pages.
    /// </summary>
    private readonly Dictionary<Guid, byte[]> _seenLayouts = [];
    /// <summary>
    /// View data per local detail id. It is set when a detail is created from the session or first
    /// encoded, and later reads reuse it instead of reading the viewport again.
    /// </summary>
    private readonly Dictionary<Guid, PayloadCodec.DetailData> _detailViews = [];
    /// <summary>
    /// Set by every ApplyLayout call so that EndApply runs SettleLayouts once for the whole batch.
    /// </summary>
    private bool _layoutsApplied;
    // Viewports of the pages this adapter has seen or added, and which page
    // each synced object is on.
    private readonly HashSet<Guid> _knownLayouts = [];
    /// <summary>
    /// Entries are written by Attach, ReadObject, ApplyObject, AddObject and ApplyDetail;
    /// CheckLayouts and HasObjectsOn use them to find what is on a page.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _onLayout = [];
    /// <summary>
    /// Page numbers from the session, held until SettleLayouts writes them once the whole batch of
    /// pages exists.
    /// </summary>
    private readonly Dictionary<Guid, int> _wantedPageNumbers = [];
    private long _lastStyleCheck;
    private readonly Dictionary<RecordKey, byte[]> _seenStyles = [];
    /// <summary>
    /// Local styles tied to a session record, either read out or applied; ApplyStyle's takeover by
    /// name skips them.
    /// </summary>
    private readonly HashSet<Guid> _sessionStyles = [];
    /// <summary>
    /// True between the BlockEdit command's begin and end events for this document.
    /// </summary>
    private bool _inBlockEditCommand;
    /// <summary>
    /// Objects added while a block is being edited; every object event ignores them, and
    /// BlockEditing stays true while any remain.
    /// </summary>
    private readonly HashSet<Guid> _blockEditCopies = [];
    /// <summary>
    /// Starts true so the first UpdatePresence reads the selection.
    /// </summary>
    private bool _selectionChanged = true;
    private IReadOnlyList<Guid> _selection = [];
    /// <summary>
    /// Items the plug-in links hold open, as last returned by their Held calls.
    /// </summary>
    private List<Guid> _held = [];
    /// <summary>
    /// English name of the running command, or empty; sent with presence.
    /// </summary>
    private string _command = "";
    private SyncClient? _client;
    /// <summary>
    /// True between BeginApply and EndApply; IsMine returns false then, so the document events
    /// raised by applied changes are not sent back as local edits.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Set when an incoming change hits something edited here; ClearUndo runs in EndApply or before
    /// ApplyObject adds an object.
    /// </summary>
    private bool _clearUndo;
    private bool _disposed;

    /// <summary>
    /// The RhinoDoc events are static and fire for every open document, so each handler compares
    /// the document's runtime serial with _docSerial. The static events keep a reference to this
    /// adapter until Dispose unsubscribes.
    /// </summary>
    public RhinoDocAdapter(RhinoDoc doc, bool adoptLayersByName)
    {
        _doc = doc;
        // Cached because the handlers compare serials on every event.
        _docSerial = doc.RuntimeSerialNumber;
        AdoptLayersByName = adoptLayersByName;
        // Every event knows its document, but this one is shared by them all.
        RhinoDoc.AddRhinoObject += OnAddObject;
        RhinoDoc.DeleteRhinoObject += OnDeleteObject;
        RhinoDoc.UndeleteRhinoObject += OnObjectEvent;
        RhinoDoc.ReplaceRhinoObject += OnReplaceObject;
        RhinoDoc.ModifyObjectAttributes += OnModifyAttributes;
        RhinoDoc.LayerTableEvent += OnLayerEvent;
        RhinoDoc.InstanceDefinitionTableEvent += OnBlockEvent;
        RhinoDoc.DocumentPropertiesChanged += OnDocumentProperties;
        RhinoDoc.UserStringChanged += OnUserString;
        RhinoDoc.SelectObjects += OnSelection;
        RhinoDoc.DeselectObjects += OnSelection;
        RhinoDoc.DeselectAllObjects += OnDeselectAll;
        Rhino.Commands.Command.BeginCommand += OnBeginCommand;
        Rhino.Commands.Command.EndCommand += OnEndCommand;
    }

    public RhinoDoc Document => _doc;

    public uint DocumentSerial => _docSerial;

    public bool AdoptLayersByName { get; set; }

    public event Action<string>? Notice;

    /// <summary>The session's accepted changes are in the document: browsers
    /// refresh what they show of it.</summary>
    public event Action? Applied;

    /// <summary>
    /// Order matters here: the client is stored first, styles and pages are snapshotted, and only
    /// then do the plug-in links connect.
    /// </summary>
    public void Attach(SyncClient client)
    {
        // Set before the links connect, so plug-in data a link writes while connecting reaches
        // PlugInDataEdited with a client to mark it dirty.
        _client = client;
        // Snapshot what exists now, so pre-sync styles are not reported as edited.
        foreach (var kind in StyleKinds)
            foreach (var s in StylesOf(kind))
                _seenStyles[new RecordKey(kind, s.Id)] = EncodeStyle(kind, s);
        // Pages open now become known and seen, so CheckLayouts reports them only once they differ
        // from this encoding, and their objects are recorded against their page.
        foreach (var page in _doc.Views.GetPageViews())
        {
            _knownLayouts.Add(page.MainViewport.Id);
            _seenLayouts[page.MainViewport.Id] = PayloadCodec.EncodeLayout(page, _doc);
            foreach (var obj in ObjectsOn(page))
                _onLayout[obj.Id] = page.MainViewport.Id;
        }
        // FindAll is handed a callback that forwards its messages to Notice.
        _links = PlugInLink.FindAll(text => Notice?.Invoke(text));
        // Connecting may write plug-in data (a drawing identity the database
        // lost), which this adapter hears about itself once attached.
        foreach (var link in _links.ToList())
        {
            // Each link gets the callback through which it reports its own edits, and HolderOf to
            // ask who holds an item.
            try { link.Connect(_doc, PlugInDataEdited, HolderOf); }
            catch (Exception ex)
            {
                _links.Remove(link);
                Notice?.Invoke(link.Name + "'s data isn't synced: it didn't take the connection (" + ex.Message + ").");
            }
        }
    }

    // Which session user holds this item, by name.
    public string? HolderOf(Guid localId)
    {
        var client = _client;
        if (client is null || _disposed) return null;
        var sessionId = _ids.ToSession(RecordKind.Object, localId);
        foreach (var user in client.Users)
            if (user.Selection.Contains(sessionId)) return user.Info.Name;
        return null;
    }

    // "23 tests, 90 min", with items no plug-in link can describe counted as
    // "N selected".
    public string DescribeHeld(IReadOnlyList<Guid> selection)
    {
        if (selection.Count == 0) return "";
        var descriptions = new List<string>();
        int unknown = 0;
        foreach (var id in selection)
        {
            string? mine = null;
            foreach (var link in _links)
            {
                // A link that throws counts as having no description for that item.
                try { mine = link.Describe(_doc, id); } catch (Exception) { }
                if (mine is not null) break;
            }
            if (mine is null) unknown++;
            else descriptions.Add(mine);
        }
        // The unknown count goes first and is formatted with group separators, so 1234 reads
        // "1,234 selected" in an English culture.
        if (unknown > 0) descriptions.Insert(0, $"{unknown:N0} selected");
    return string.Join(" · ", descriptions);
    }

    public Guid ToLocalObjectId(Guid sessionId) => _ids.ToLocal(RecordKind.Object, sessionId);

    /// <summary>
    /// Repeat calls return at once. Unsubscribes exactly the handlers the constructor added; errors
    /// from a link's Disconnect are ignored so every link is still asked.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        RhinoDoc.AddRhinoObject -= OnAddObject;
        RhinoDoc.DeleteRhinoObject -= OnDeleteObject;
        RhinoDoc.UndeleteRhinoObject -= OnObjectEvent;
        RhinoDoc.ReplaceRhinoObject -= OnReplaceObject;
        RhinoDoc.ModifyObjectAttributes -= OnModifyAttributes;
        RhinoDoc.LayerTableEvent -= OnLayerEvent;
        RhinoDoc.InstanceDefinitionTableEvent -= OnBlockEvent;
        RhinoDoc.DocumentPropertiesChanged -= OnDocumentProperties;
        RhinoDoc.UserStringChanged -= OnUserString;
        RhinoDoc.SelectObjects -= OnSelection;
        RhinoDoc.DeselectObjects -= OnSelection;
        RhinoDoc.DeselectAllObjects -= OnDeselectAll;
        Rhino.Commands.Command.BeginCommand -= OnBeginCommand;
        Rhino.Commands.Command.EndCommand -= OnEndCommand;
        foreach (var link in _links)
            try { link.Disconnect(_doc); } catch (Exception) { }
        _links.Clear();
        // With _client cleared, later style and page checks return early and MarkDirty calls
        // become no-ops.
        _client = null;
    }

    /// <summary>
    /// Runs the two polling checks, recomputes the selection only if a selection event flagged it,
    /// collects held items, reads the camera at most every 200 ms, then sends everything in one
    /// SetPresence call.
    /// </summary>
    public void UpdatePresence(SyncClient client, Guid following)
    {
        CheckLayouts(); // pages raise no events of their own
        CheckStyles(); // styles are not in the event list at all
        if (_selectionChanged)
        {
            _selectionChanged = false;
            var ids = new List<Guid>();
            foreach (var obj in _doc.Objects.GetSelectedObjects(false, false))
                if (MayBeSynced(obj)) ids.Add(_ids.ToSession(RecordKind.Object, obj.Id));
            _selection = ids;
        }
        // Items the plug-in links hold open count as selected, ahead of the
        // document's own selection.
        var held = new List<Guid>();
        foreach (var link in _links)
            try { held.AddRange(link.Held(_doc)); } catch (Exception) { }
        // The stored list is replaced only when the contents or order differ.
        if (!held.SequenceEqual(_held)) _held = held;
        // The camera changes on every poll while someone is zooming: it is
        // read at most every 200 ms.
        var now = Environment.TickCount64;
        // Example: a read at 1000 ms, then polls at 1150 and 1250; the first keeps the 1000
        // reading and the second reads again.
        if (now - _lastCameraRead > 200)
        {
            _lastCameraRead = now;
            _camera = ReadCamera();
        }
        // Held items come ahead of the selection; with nothing held, the selection list itself is
        // passed.
        IReadOnlyList<Guid> presence = _held.Count == 0 ? _selection : _held.Concat(_selection).ToList();
        client.SetPresence(presence, _camera, _command, following);
    }

    /// <summary>
    /// Null when there is no active viewport or the active view is a page; when another document is
    /// in front, the previous reading is returned unchanged.
    /// </summary>
    private CameraInfo? ReadCamera()
    {
        // One camera for the application, so it leads only while its document
        // is the front one; otherwise the last reading stands.
        if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber != _docSerial) return _camera;
        var view = _doc.Views.ActiveView?.ActiveViewport;
        if (view is null || view.ViewportType == ViewportType.PageViewMainViewport) return null;
        double width = 0, height = 0;
        // Parallel views send the extent they show; perspective ones go by
        // their lens.
        if (!view.IsPerspectiveProjection &&
            view.GetFrustum(out double left, out double right, out double bottom, out double top, out _, out _))
        {
            width = right - left;
            height = top - bottom;
        }
        return new CameraInfo(
            ToVec(view.CameraLocation),
            ToVec(view.CameraTarget),
            ToVec(view.CameraUp),
            view.Camera35mmLensLength,
            view.IsPerspectiveProjection,
            width,
            height);
    }

    private static Vec3 ToVec(Point3d p) => new(p.X, p.Y, p.Z);
    private static Vec3 ToVec(Vector3d v) => new(v.X, v.Y, v.Z);

    private long _lastCameraRead;
    private CameraInfo? _camera;

    /// <summary>
    /// False while applying, after Dispose, for a null document, or for any other open document.
    /// </summary>
    private bool IsMine(RhinoDoc? doc) =>
        !_applying && !_disposed && doc is not null && doc.RuntimeSerialNumber == _docSerial;

    /// <summary>
    /// Handles undelete; copies made by the block editor are ignored.
    /// </summary>
    private void OnObjectEvent(object? sender, RhinoObjectEventArgs e)
    {
        if (!IsMine(e.TheObject?.Document)) return;
        // A block editor's copy is not part of the model.
        if (_blockEditCopies.Contains(e.ObjectId)) return;
        ObjectEdited(e.ObjectId, e.TheObject);
    }

    // While a block is being edited, objects added to the document are the
    // editor's copies of its geometry.
    private void OnAddObject(object? sender, RhinoObjectEventArgs e)
    {
        if (!IsMine(e.TheObject?.Document)) return;
        // With BlockEditing on, any added object that is not block definition geometry is taken as
        // an editor copy, which keeps BlockEditing true until every copy has been deleted.
        if (BlockEditing &&
            e.TheObject is { IsInstanceDefinitionGeometry: false })
        {
            _blockEditCopies.Add(e.ObjectId);
            return;
        }
        // Outside block editing, or for definition geometry, the add is reported; ObjectEdited
        // then drops definition geometry.
        ObjectEdited(e.ObjectId, e.TheObject);
    }

    private void OnDeleteObject(object? sender, RhinoObjectEventArgs e)
    {
        if (!IsMine(e.TheObject?.Document)) return;
        // Editing a copy of a block is not a deletion anyone else needs to see.
        if (_blockEditCopies.Remove(e.ObjectId)) return;
        ObjectEdited(e.ObjectId, e.TheObject);
    }

    private void OnReplaceObject(object? sender, RhinoReplaceObjectEventArgs e)
    {
        // The old object is passed so ObjectEdited's type test sees the object that was replaced.
        if (IsMine(e.Document) && !_blockEditCopies.Contains(e.ObjectId))
            ObjectEdited(e.ObjectId, e.OldRhinoObject);
    }

    private void OnModifyAttributes(object? sender, RhinoModifyObjectAttributesEventArgs e)
    {
        // Attribute changes go the same way as geometry edits.
        if (IsMine(e.Document) && !_blockEditCopies.Contains(e.RhinoObject.Id))
            ObjectEdited(e.RhinoObject.Id, e.RhinoObject);
    }

    public bool BlockEditing => _inBlockEditCommand || _blockEditCopies.Count > 0;

    /// <summary>
    /// Grips, phantoms and block definition geometry are dropped; everything else is recorded as
    /// touched and marked dirty by session id. A null object is still reported.
    /// </summary>
    private void ObjectEdited(Guid localId, RhinoObject? obj)
    {
        var notSynced = false;
        try
        {
            notSynced = obj is not null && (obj.ObjectType is ObjectType.Grip or ObjectType.Phantom ||
                                            obj.IsInstanceDefinitionGeometry);
        }
        catch (Exception) { }
        if (notSynced) return;
        // Recorded even without a client, so a later incoming change to it still clears undo.
        _touchedObjects.Add(localId);
        if (_client is null) return;
        _client.MarkDirty(new RecordKey(RecordKind.Object, _ids.ToSession(RecordKind.Object, localId)));
    }

    private void OnLayerEvent(object? sender, LayerTableEventArgs e)
    {
        if (!IsMine(e.Document)) return;
        // Sorting the table and changing the current layer edit no layer.
        if (e.EventType is not (LayerTableEventType.Added or LayerTableEventType.Deleted
            or LayerTableEventType.Undeleted or LayerTableEventType.Modified)) return;
        try
        {
            // The index is checked against the table, and an index outside it ends here as no
            // layer.
            var layer = e.LayerIndex >= 0 && e.LayerIndex < _doc.Layers.Count ? _doc.Layers[e.LayerIndex] : null;
            // A layer of a linked file is not this document's own to sync.
            if (layer is null || layer.IsReference) return;
            // Touched by local id, marked dirty by session id.
            _touchedLayers.Add(layer.Id);
            _client?.MarkDirty(new RecordKey(RecordKind.Layer,
                _ids.ToSession(RecordKind.Layer, layer.Id)));
        }
        catch (Exception ex) { Notice?.Invoke("Missed a layer change (" + ex.Message + ")."); }
    }

    private void OnBlockEvent(object? sender, InstanceDefinitionTableEventArgs e)
    {
        if (!IsMine(e.Document)) return;
        if (e.EventType is not (InstanceDefinitionTableEventType.Added or InstanceDefinitionTableEventType.Deleted
            or InstanceDefinitionTableEventType.Undeleted or InstanceDefinitionTableEventType.Modified)) return;
        try
        {
            // Same bounds check as for layers.
            var definition = e.InstanceDefinitionIndex >= 0 && e.InstanceDefinitionIndex < _doc.InstanceDefinitions.Count
                ? _doc.InstanceDefinitions[e.InstanceDefinitionIndex] : null;
            // A block a linked file defines is that file's own, not ours to send.
            if (definition is null || definition.IsReference) return;
            _touchedBlocks.Add(definition.Id);
            _client?.MarkDirty(new RecordKey(RecordKind.BlockDefinition,
                _ids.ToSession(RecordKind.BlockDefinition, definition.Id)));
        }
        catch (Exception ex) { Notice?.Invoke("Missed a block definition change (" + ex.Message + ")."); }
    }

    private void OnDocumentProperties(object? sender, DocumentEventArgs e)
    {
        if (IsMine(e.Document))
            _client?.MarkDirty(SettingsKey);
    }

    // The document's user strings travel with its settings.
    private void OnUserString(object? sender, RhinoDoc.UserStringChangedArgs e)
    {
        if (IsMine(e.Document))
            _client?.MarkDirty(SettingsKey);
    }

    // The plug-in links report their own edits here.
    private void PlugInDataEdited(Guid id)
    {
        // Links report by id only, so the document filter is skipped; applying and disposed still
        // suppress the report.
        if (_applying || _disposed) return;
        _touchedPlugInData.Add(id);
        // The plug-in item's own id is the record id, not mapped through _ids.
        _client?.MarkDirty(new RecordKey(RecordKind.PlugInData, id));
    }

    private void OnSelection(object? sender, RhinoObjectSelectionEventArgs e)
    {
        if (!_disposed && e.Document?.RuntimeSerialNumber == _docSerial)
            _selectionChanged = true;
    }

    private void OnDeselectAll(object? sender, RhinoDeselectAllObjectsEventArgs e)
    {
        if (!_disposed && e.Document?.RuntimeSerialNumber == _docSerial)
            _selectionChanged = true;
    }

    private void OnBeginCommand(object? sender, Rhino.Commands.CommandEventArgs e)
    {
        if (e.DocumentRuntimeSerialNumber != _docSerial) return;
        // The command name is sent with presence; BlockEdit is matched case-insensitively.
        _command = e.CommandEnglishName ?? "";
    if (string.Equals(e.CommandEnglishName, "BlockEdit", StringComparison.OrdinalIgnoreCase))
            _inBlockEditCommand = true;
    }

    private void OnEndCommand(object? sender, Rhino.Commands.CommandEventArgs e)
    {
        if (e.DocumentRuntimeSerialNumber != _docSerial) return;
        // Ending BlockEdit clears the flag, but BlockEditing stays true while editor copies
        // remain.
        _command = "";
    if (string.Equals(e.CommandEnglishName, "BlockEdit", StringComparison.OrdinalIgnoreCase))
            _inBlockEditCommand = false;
    }

    // Only what this edition of BravaVex can write back round trips intact:
    // block geometry, linked objects and block editor copies stay out, and so
    // does anything on a page this adapter does not know.
    private bool MayBeSynced(RhinoObject obj)
    {
        // Block definition geometry, objects of linked files and block editor copies are never
        // synced.
        if (obj.IsInstanceDefinitionGeometry || obj.IsReference ||
            _blockEditCopies.Contains(obj.Id)) return false;
        // A page-space object counts only if its page is known; a detail passes here without the
        // type test, since a detail exists only on a page.
        if (obj.Attributes.Space == ActiveSpace.PageSpace)
        {
            if (!IsLayout(obj.Attributes.ViewportId)) return false;
            // A detail frame only exists on a page.
            if (obj.ObjectType == ObjectType.Detail) return true;
        }
        else if (obj.Attributes.Space != ActiveSpace.ModelSpace) return false;
        // Types outside this list, such as lights, grips and phantoms, are not synced.
        return obj.ObjectType is ObjectType.Point or ObjectType.PointSet or ObjectType.Curve
            or ObjectType.Surface or ObjectType.Brep or ObjectType.Mesh or ObjectType.Annotation
            or ObjectType.InstanceReference or ObjectType.TextDot or ObjectType.Hatch or ObjectType.SubD
            or ObjectType.Extrusion;
    }

    /// <summary>
    /// Deleted, linked and tenuous definitions are left out.
    /// </summary>
    private static bool MayBeSynced(InstanceDefinition definition) =>
        !definition.IsDeleted && !definition.IsReference && !definition.IsTenuous;

    /// <summary>
    /// Guid.Empty when the index names no layer, so AddRefs then adds no layer reference.
    /// </summary>
    public Guid LayerOf(int layerIndex)
    {
        var layer = _doc.Layers.FindIndex(layerIndex);
        return layer is null ? Guid.Empty : _ids.ToSession(RecordKind.Layer, layer.Id);
    }

    public Guid BlockOf(Guid localDefinitionId) => _ids.ToSession(RecordKind.BlockDefinition, localDefinitionId);

    public Guid LayoutOf(Guid localViewportId) => _ids.ToSession(RecordKind.Layout, localViewportId);

    public Guid AnnotationStyleOf(Guid localStyleId) => _ids.ToSession(RecordKind.AnnotationStyle, localStyleId);

    /// <summary>
    /// Null for an empty id or a view that is not a page.
    /// </summary>
    private RhinoPageView? FindLayout(Guid localViewportId) =>
        localViewportId == Guid.Empty ? null : _doc.Views.Find(localViewportId) as RhinoPageView;

    // By the viewports this adapter knows its own pages by, not only by whether
    // a page of the right id is open at this instant.
    private bool IsLayout(Guid localViewportId) => _knownLayouts.Contains(localViewportId) || FindLayout(localViewportId) is not null;

    /// <summary>
    /// Converts ids inside free text to session ids through the map.
    /// </summary>
    public string ToSessionText(string text) => _ids.ToSessionText(text);

    /// <summary>
    /// Dispatches by kind; null means there is nothing local to send for the key, including after
    /// Dispose and for unknown kinds.
    /// </summary>
    public LocalRecord? Read(RecordKey key)
    {
        if (_disposed) return null;
        return key.Kind switch
        {
            RecordKind.Object => ReadObject(key.Id),
            RecordKind.Layer => ReadLayer(key.Id),
            RecordKind.BlockDefinition => ReadBlock(key.Id),
            RecordKind.Layout => FindLayout(_ids.ToLocal(RecordKind.Layout, key.Id)) is { } layout
                ? new LocalRecord(PayloadCodec.EncodeLayout(layout, _doc)) : null,
            RecordKind.DocumentSettings when key == SettingsKey =>
                new LocalRecord(PayloadCodec.EncodeSettings(_doc)),
            RecordKind.PlugInData => ReadPlugInData(key.Id),
            RecordKind.Linetype or RecordKind.HatchPattern or RecordKind.AnnotationStyle =>
                ReadStyle(key.Kind, key.Id),
            _ => null,
        };
    }

    /// <summary>
    /// The first link that returns text for the id owns it; its text is rewritten to session ids
    /// before encoding.
    /// </summary>
    private LocalRecord? ReadPlugInData(Guid id)
    {
        foreach (var link in _links)
        {
            var text = link.Read(_doc, id);
            if (text is null) continue;
            return new LocalRecord(
                PayloadCodec.EncodePlugInData(link.Id, link.Name, _ids.ToSessionText(text)));
        }
        return null;
    }

    /// <summary>
    /// A detail is encoded with its cached view, anything else without one; a null encoding means
    /// no record.
    /// </summary>
    private LocalRecord? ReadObject(Guid sessionId)
    {
        var obj = _doc.Objects.FindId(_ids.ToLocal(RecordKind.Object, sessionId));
        if (obj is null || obj.IsDeleted || !MayBeSynced(obj)) return null;
        var record = obj is DetailViewObject detail ? EncodeDetail(detail)
            : PayloadCodec.EncodeObject(obj, _doc, this, null);
        if (record is null) return null;
        // Refs name the layer, block, annotation style, hatch pattern and linetype the object
        // uses, plus its page when in page space.
        var refs = new List<RecordKey>(3);
        AddRefs(refs, obj.Geometry, obj.Attributes);
        if (obj.Attributes.Space == ActiveSpace.PageSpace)
        {
            refs.Add(new RecordKey(RecordKind.Layout, LayoutOf(obj.Attributes.ViewportId)));
            // Each read records which page the object is on, or clears it for model-space objects.
            _onLayout[obj.Id] = obj.Attributes.ViewportId;
        }
        else
        {
            _onLayout.Remove(obj.Id);
        }
        return new LocalRecord(record, refs.ToArray());
    }

    private LocalRecord? ReadLayer(Guid sessionId)
    {
        var layer = FindLayer(_ids.ToLocal(RecordKind.Layer, sessionId));
        if (layer is null || layer.IsDeleted || layer.IsReference) return null;
        var parent = layer.ParentLayerId == Guid.Empty ? null : FindLayer(layer.ParentLayerId);
        var parentId = parent is null ? Guid.Empty : _ids.ToSession(RecordKind.Layer, parent.Id);
        // The wanted name is sent when a local collision forced a different one.
        var name = _wantedLayerNames.TryGetValue(layer.Id, out var wanted) ? wanted : layer.Name;
        var record = PayloadCodec.EncodeLayer(layer, name, parentId, _doc);
        var refs = new List<RecordKey>(2);
        // The parent is referenced only when it still exists; a missing parent is sent as
        // Guid.Empty.
        if (parent is not null) refs.Add(new RecordKey(RecordKind.Layer, parentId));
        if (LinetypeRef(layer.LinetypeIndex) is { } linetype) refs.Add(linetype);
        return new LocalRecord(record, refs.ToArray());
    }

    /// <summary>
    /// The definition is found with deleted ones included, then MayBeSynced rejects deleted, linked
    /// and tenuous ones.
    /// </summary>
    private LocalRecord? ReadBlock(Guid sessionId)
    {
        // Linked and deleted definitions are not sent; a block's record names
        // everything its members use.
        var definition = _doc.InstanceDefinitions.Find(_ids.ToLocal(RecordKind.BlockDefinition, sessionId), true);
        if (definition is null || !MayBeSynced(definition)) return null;
        var name = _wantedBlockNames.TryGetValue(definition.Id, out var wanted) ? wanted : definition.Name;
        var record = PayloadCodec.EncodeBlock(definition, name, _doc, this);
        var refs = new List<RecordKey>();
        foreach (var member in definition.GetObjects())
            AddRefs(refs, member.Geometry, member.Attributes);
        // Distinct, since many members usually share a layer or linetype.
        return new LocalRecord(record, refs.Distinct().ToArray());
    }

    /// <summary>
    /// Adds a reference only when the local item exists and can itself be synced.
    /// </summary>
    private void AddRefs(List<RecordKey> refs, GeometryBase geometry, ObjectAttributes attributes)
    {
        var layer = LayerOf(attributes.LayerIndex);
        if (layer != Guid.Empty) refs.Add(new RecordKey(RecordKind.Layer, layer));
        if (geometry is InstanceReferenceGeometry instance)
            refs.Add(new RecordKey(RecordKind.BlockDefinition, BlockOf(instance.ParentIdefId)));
        // An annotation's style is referenced only if it is a live local style.
        if (geometry is AnnotationBase annotation && FindStyle(RecordKind.AnnotationStyle, annotation.DimensionStyleId) is not null)
            refs.Add(new RecordKey(RecordKind.AnnotationStyle, AnnotationStyleOf(annotation.DimensionStyleId)));
        if (geometry is Hatch hatch)
        {
            var pattern = _doc.HatchPatterns.FindIndex(hatch.PatternIndex);
            // Deleted and linked hatch patterns are not referenced.
            if (pattern is not null && !pattern.IsDeleted && !pattern.IsReference)
                refs.Add(new RecordKey(RecordKind.HatchPattern, _ids.ToSession(RecordKind.HatchPattern, pattern.Id)));
        }
        // A linetype is referenced only when the object sets its own, not when it takes the
        // layer's or parent's.
        if (attributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject &&
            LinetypeRef(attributes.LinetypeIndex) is { } linetype)
            refs.Add(linetype);
    }

    private RecordKey? LinetypeRef(int index)
    {
        // A negative index, or a deleted or linked linetype, gives no reference.
        if (index < 0 || _doc.Linetypes.FindIndex(index) is not { IsDeleted: false, IsReference: false } linetype) return null;
        return new RecordKey(RecordKind.Linetype, _ids.ToSession(RecordKind.Linetype, linetype.Id));
    }

    /// <summary>
    /// Keys are listed in an order where a record comes after what it refers to: settings, styles,
    /// layers, blocks, pages, objects, then plug-in data. After Dispose only the settings key is
    /// returned.
    /// </summary>
    public IReadOnlyList<RecordKey> EnumerateKeys()
    {
        var keys = new List<RecordKey> { SettingsKey };
        if (_disposed) return keys;
        foreach (var kind in StyleKinds)
            foreach (var s in StylesOf(kind).OrderBy(s => s is DimensionStyle { IsChild: true } ? 1 : 0))
                keys.Add(new RecordKey(kind, _ids.ToSession(kind, s.Id)));
        // Sorted by path depth, so "A" comes before "A::B", which comes before "A::B::C".
        foreach (var layer in _doc.Layers.Where(l => !l.IsDeleted && !l.IsReference).OrderBy(Depth))
            keys.Add(new RecordKey(RecordKind.Layer, _ids.ToSession(RecordKind.Layer, layer.Id)));
        var definitions = _doc.InstanceDefinitions.Where(d => d is not null && MayBeSynced(d)).ToList();
        // For each definition, the keys of the blocks its members place, by local id, which
        // RefsFirst uses to order the definitions.
        var nested = definitions.ToDictionary(d => d.Id,
            d => d.GetObjects().Select(o => o.Geometry).OfType<InstanceReferenceGeometry>()
                .Select(i => new RecordKey(RecordKind.BlockDefinition, i.ParentIdefId)).ToArray());
        foreach (var block in Ordering.RefsFirst(
                     definitions, d => new RecordKey(RecordKind.BlockDefinition, d.Id), d => nested[d.Id]))
            keys.Add(new RecordKey(RecordKind.BlockDefinition, _ids.ToSession(RecordKind.BlockDefinition, block.Id)));
        // Every page before any object on it, so an object can say which page
        // it goes on by the page's own id.
        var pages = _doc.Views.GetPageViews().OrderBy(p => p.PageNumber).ToList();
        foreach (var page in pages)
            keys.Add(new RecordKey(RecordKind.Layout, LayoutOf(page.MainViewport.Id)));
        // Each object appears exactly once, whatever level it may live on.
        var listSettings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            ActiveObjects = true,
            ReferenceObjects = false,
            IdefObjects = false,
            DeletedObjects = false,
            IncludeLights = false,
            IncludeGrips = false,
            IncludePhantoms = false,
        };
        // An object found both in the model list and on a page is listed once.
        var listed = new HashSet<Guid>();
        // The id is marked as listed before MayBeSynced, so a rejected object is not tested again.
        void addObject(RhinoObject obj)
        {
            if (listed.Add(obj.Id) && MayBeSynced(obj))
                keys.Add(new RecordKey(RecordKind.Object, _ids.ToSession(RecordKind.Object, obj.Id)));
        }
        foreach (var obj in _doc.Objects.GetObjectList(listSettings)) addObject(obj);
        foreach (var page in pages)
            foreach (var obj in ObjectsOn(page))
                addObject(obj);
        // Details and their contents live on the page: the listing above models space only.
        foreach (var localId in _onLayout.Keys.ToList())
        {
            var detail = _doc.Objects.FindId(localId);
            if (detail is not null && !detail.IsDeleted) addObject(detail);
        }
        foreach (var link in _links)
            try
            {
                // Each link's ids are deduplicated; a link that throws is reported and the rest
                // are still listed.
                keys.AddRange(link.Keys(_doc).Distinct().Select(id => new RecordKey(RecordKind.PlugInData, id)));
            }
            catch (Exception ex)
            {
                Notice?.Invoke($"Couldn't list {link.Name}'s data ({ex.Message}).");
            }
        return keys;
    }

    /// <summary>
    /// "Parent::Child" gives 2; a null path gives 1.
    /// </summary>
    private static int Depth(Layer layer) => (layer.FullPath ?? "").Split("::").Length;

    public void BeginApply()
    {
        // Set before anything is written, so the document events the writes raise are ignored.
        _applying = true;
        // Thousands of changes, and each one redraws while the next is applied.
        _doc.Views.RedrawEnabled = false;
        // A link that fails to prepare is reported, and applying goes on.
        foreach (var link in _links)
            try { link.BeginApply(_doc); }
            catch (Exception ex) { Notice?.Invoke(link.Name + " couldn't get ready for changes from the session (" + ex.Message + ")."); }
    }

    /// <summary>
    /// Renames, page numbers and any undo clear run in that order; the finally block still tells
    /// the links, resets _applying, restores drawing and raises Applied if one of them throws.
    /// </summary>
    public void EndApply()
    {
        try
        {
            RenameWaitingLayers();
            RenameWaitingBlocks();
            // Runs only if a layout change came in this batch.
            if (_layoutsApplied) SettleLayouts();
            if (_clearUndo) ClearUndo();
        }
        finally
        {
            foreach (var link in _links)
                try { link.EndApply(_doc); }
                catch (Exception ex) { Notice?.Invoke(link.Name + " couldn't finish taking changes from the session (" + ex.Message + ")."); }
            _applying = false;
            _doc.Views.RedrawEnabled = true;
            // One redraw for the whole batch.
            _doc.Views.Redraw();
            Applied?.Invoke();
        }
    }

    /// <summary>
    /// Dispatches by kind. A deleted settings record counts as applied without touching the
    /// document.
    /// </summary>
    public ApplyResult Apply(Change change)
    {
        if (_disposed) return ApplyResult.Failed;
        return change.Key.Kind switch
        {
            RecordKind.Object => ApplyObject(change),
            RecordKind.Layer => ApplyLayer(change),
            RecordKind.BlockDefinition => ApplyBlock(change),
            RecordKind.Layout => ApplyLayout(change),
            RecordKind.AnnotationStyle or RecordKind.Linetype or RecordKind.HatchPattern =>
                ApplyStyle(change),
            RecordKind.DocumentSettings => change.Deleted || PayloadCodec.ApplySettings(change.Payload, _doc)
                ? ApplyResult.Applied : ApplyResult.Failed,
            RecordKind.PlugInData => ApplyPlugInData(change),
            _ => ApplyResult.Failed,
        };
    }

    private ApplyResult ApplyPlugInData(Change change)
    {
        // Someone else changing data edited here makes the local undo unsafe.
        if (_touchedPlugInData.Contains(change.Key.Id)) _clearUndo = true;
        if (change.Deleted)
        {
            // A deletion goes to every link with null text.
            foreach (var each in _links) each.Apply(_doc, change.Key.Id, null);
            return ApplyResult.Applied;
        }
        var data = PayloadCodec.DecodePlugInData(change.Payload);
        if (data is null)
        {
            Notice?.Invoke("Skipped plug-in data this version of BravaVex can't read: update BravaVex.");
            return ApplyResult.Failed;
        }
        // The link is chosen by the plug-in id inside the payload, not by the record id.
        var link = _links.FirstOrDefault(l => l.Id == data.PlugInId);
        if (link is null)
        {
            // Nothing to put it in: said once rather than once a poll.
            if (_missingPlugIns.Add(data.PlugInId))
                Notice?.Invoke("This session has " + data.PlugInName +
                    " data (recipes, say), which this edition of BravaVex doesn't sync. " +
                    "Saving this copy leaves it out; the session keeps it.");
            return ApplyResult.Failed;
        }
        // Session ids in the text are turned back into local ids before the link writes it.
        if (!link.Apply(_doc, change.Key.Id, _ids.ToLocalText(data.Text))) return ApplyResult.Failed;
        return ApplyResult.Applied;
    }

    /// <summary>
    /// Maps the id, flags undo, drops any parked version of this object, then deletes, parks, adds,
    /// replaces or modifies attributes as the payload and local state require.
    /// </summary>
    private ApplyResult ApplyObject(Change change)
    {
        var localId = _ids.ToLocal(RecordKind.Object, change.Key.Id);
        // Someone else changing an object edited here makes the local undo unsafe.
        if (_touchedObjects.Contains(localId)) _clearUndo = true;
        // A newer change supersedes any version of this object still waiting for a block or page.
        ForgetWaitingObject(change.Key.Id);
        var existing = _doc.Objects.FindId(localId);
        // A deleted object counts as absent, so the change re-adds it instead of editing a deleted
        // object.
        if (existing is not null && existing.IsDeleted) existing = null;

        if (change.Deleted)
        {
            if (existing is null) return ApplyResult.Applied;
            // A delete the document refuses is retried later.
            return _doc.Objects.Delete(existing, true, true) ? ApplyResult.Applied : ApplyResult.DeferredRetry;
        }

        var data = PayloadCodec.DecodeObject(change.Payload);
        if (data is null)
        {
            Notice?.Invoke("Skipped an object this version of BravaVex can't read: update BravaVex.");
            return ApplyResult.Failed;
        }
        // With no annotation-style reference, Guid.Empty is passed as the local style.
        var styleRef = change.Refs.FirstOrDefault(r => r.Kind == RecordKind.AnnotationStyle);
        PayloadCodec.FitToDocument(data, _doc, styleRef.Id == Guid.Empty ? Guid.Empty
            : _ids.ToLocal(RecordKind.AnnotationStyle, styleRef.Id));
        var viewportId = Guid.Empty;
        if (data.LayoutId != Guid.Empty)
        {
            viewportId = _ids.ToLocal(RecordKind.Layout, data.LayoutId);
            // A page that has not arrived yet, and a detail waits for its
            // page's view as well.
            if (!IsLayout(viewportId) || data.Detail is not null && FindLayout(viewportId) is null)
                return Wait(data.LayoutId, change);
        }
        var geometry = ToLocal(data);
        // Geometry is null only for an instance reference whose block is missing, so the change
        // waits under that block's session id.
        if (geometry is null) return Wait(((InstanceReferenceGeometry)data.Geometry).ParentIdefId, change);
        // Starting from a copy of the existing attributes keeps local values the payload does not
        // set; a new object starts from the document defaults.
        var attributes = existing?.Attributes.Duplicate() ?? _doc.CreateDefaultAttributes();
        PayloadCodec.ApplyAttributes(data, attributes, _doc, LayerIndexFor(data.LayerId),
            _ids.ToLocalText);
        if (viewportId != Guid.Empty)
        {
            attributes.Space = ActiveSpace.PageSpace;
            attributes.ViewportId = viewportId;
        }
        else if (attributes.Space == ActiveSpace.PageSpace)
        {
            // Its page went, or the designer never had one: back to the model.
            attributes.Space = ActiveSpace.ModelSpace;
            attributes.ViewportId = Guid.Empty;
        }
        // Details take their own path for frame and view.
        if (data.Detail is not null)
            return ApplyDetail(change.Key.Id, existing, data, data.Detail, FindLayout(viewportId), attributes);
        // The object's old page entry is cleared and the new one set.
        if (existing is not null) _onLayout.Remove(existing.Id);
        if (viewportId != Guid.Empty) _onLayout[localId] = viewportId;

        if (existing is null)
        {
            // A pending undo clear is done before the object is added instead of waiting for
            // EndApply.
            if (_clearUndo) ClearUndo();
            return AddObject(change.Key.Id, geometry, attributes) ? ApplyResult.Applied : ApplyResult.Failed;
        }

        // Unchanged geometry (and annotation style) only needs its attributes.
        bool equal = PayloadCodec.GeometryJson(PayloadCodec.ForSession(existing.Geometry, this))
                     == data.GeometryJson &&
            (geometry is not AnnotationBase set ||
             existing.Geometry is not AnnotationBase ||
             set.DimensionStyleId == ((AnnotationBase)existing.Geometry).DimensionStyleId);
        // Replace keeps the object's identity and its place; it refuses instance
        // references, which are replaced by delete and re-add instead.
        if (!equal &&
            !(geometry is not InstanceReferenceGeometry && existing.Geometry is not InstanceReferenceGeometry
              && _doc.Objects.Replace(existing.Id, geometry, true)))
        {
            RemoveForReplacing(existing);
            return AddObject(change.Key.Id, geometry, attributes) ? ApplyResult.Applied : ApplyResult.Failed;
        }
        if (!equal)
        {
            // Found again by id so attributes are applied to what is in the document after
            // Replace; if nothing is found, the change counts as applied.
            existing = _doc.Objects.FindId(existing.Id);
            if (existing is null) return ApplyResult.Applied;
        }
        // Quiet, so the attribute change is not logged.
        _doc.Objects.ModifyAttributes(existing, attributes, quiet: true);
        return ApplyResult.Applied;
    }

    // An instance reference names its block by session id: it is found here by
    // the mapped id, or else by the block's name.
    private GeometryBase? ToLocal(PayloadCodec.ObjectData data)
    {
        // Non-instance geometry passes through unchanged.
        if (data.Geometry is not InstanceReferenceGeometry reference) return data.Geometry;
        // By mapped id first, including deleted definitions; an empty block name skips the lookup
        // by name.
        var local = _doc.InstanceDefinitions.Find(_ids.ToLocal(RecordKind.BlockDefinition, reference.ParentIdefId), true) ??
                    (data.BlockName.Length > 0 ? _doc.InstanceDefinitions.Find(data.BlockName) : null);
        // A new reference to the local definition with the incoming transform.
        return local is null ? null : new InstanceReferenceGeometry(local.Id, reference.Xform);
    }

    private bool AddObject(Guid sessionId, GeometryBase geometry, ObjectAttributes attributes)
    {
        // The document is asked to use the session id as the object's id; the id it returns is
        // what gets mapped.
        attributes.ObjectId = sessionId;
        // An instance is added by the definition's index, and a missing definition gives
        // Guid.Empty.
        var id = geometry is InstanceReferenceGeometry instance
            ? _doc.InstanceDefinitions.Find(instance.ParentIdefId, true) is { } definition
                ? _doc.Objects.AddInstanceObject(definition.Index, instance.Xform, attributes)
                : Guid.Empty
            : _doc.Objects.Add(geometry, attributes);
        if (id == Guid.Empty)
        {
            Notice?.Invoke($"Couldn't add a {geometry.ObjectType} object from the session.");
            return false;
        }
        _ids.Map(RecordKind.Object, sessionId, id);
        if (attributes.Space == ActiveSpace.PageSpace)
        {
            // The page entry moves from the session id to the id actually given.
            _onLayout.Remove(sessionId);
            _onLayout[id] = attributes.ViewportId;
        }
        return true;
    }

    // An object whose block or page hasn't arrived yet is held until it has.
    private ApplyResult Wait(Guid neededSessionId, Change change)
    {
        if (!_waitingObjects.TryGetValue(neededSessionId, out var held))
            _waitingObjects[neededSessionId] = held = [];
        held[change.Key.Id] = change;
        return ApplyResult.Failed;
    }

    private void RemoveForReplacing(RhinoObject existing)
    {
        // Deselected first, then purged; if purging fails, deleted instead.
        if (existing.IsSelected(false) > 0) _doc.Objects.Select(existing.Id, false, true);
        if (!_doc.Objects.Purge(existing)) _doc.Objects.Delete(existing, true, true);
    }

    /// <summary>
    /// Scans every group, since the object may be parked under any block or page.
    /// </summary>
    private void ForgetWaitingObject(Guid sessionId)
    {
        foreach (var held in _waitingObjects.Values)
            held.Remove(sessionId);
    }

    /// <summary>
    /// An empty id means the current layer.
    /// </summary>
    private int LayerIndexFor(Guid layerSessionId)
    {
        if (layerSessionId == Guid.Empty) return _doc.Layers.CurrentLayerIndex;
        var layer = FindLayer(_ids.ToLocal(RecordKind.Layer, layerSessionId));
        if (layer is not null) return layer.Index;
        // A layer that hasn't arrived yet gets a placeholder under its session id.
        var placeholder = new Layer { Name = FreeLayerName(Guid.Empty, "BravaVex " + layerSessionId.ToString("N")[..8], Guid.Empty), Id = layerSessionId };
        var index = _doc.Layers.Add(placeholder);
        // If the layer can't be added, the object goes on the current layer.
        if (index < 0) return _doc.Layers.CurrentLayerIndex;
        _ids.Map(RecordKind.Layer, layerSessionId, _doc.Layers[index].Id);
        return index;
    }

    // ------------------------------------------------------------------ blocks

    private ApplyResult ApplyBlock(Change change)
    {
        // Maps the id and flags undo, then deletes, or rebuilds the members, adds or updates the
        // definition, and replays objects waiting for it.
        var localId = _ids.ToLocal(RecordKind.BlockDefinition, change.Key.Id);
        // Someone else changing a block edited here makes the local undo unsafe.
        if (_touchedBlocks.Contains(localId)) _clearUndo = true;
        var existing = _doc.InstanceDefinitions.Find(localId, true);

        if (change.Deleted)
        {
            // Objects parked for a block that is now deleted are dropped.
            _waitingObjects.Remove(change.Key.Id);
            if (existing is null) return ApplyResult.Applied;
            _wantedBlockNames.Remove(existing.Id);
            // Instances of it are deleted by the session's own records.
            return _doc.InstanceDefinitions.Delete(existing.Index, false, true) ? ApplyResult.Applied : ApplyResult.DeferredRetry;
        }

        var data = PayloadCodec.DecodeBlock(change.Payload);
        if (data is null)
        {
            Notice?.Invoke("Skipped a block definition this version of BravaVex can't read: update BravaVex.");
            return ApplyResult.Failed;
        }
        // Members that use a block this model lacks are left out.
        var geometry = new List<GeometryBase>(data.Members.Count);
        var attributes = new List<ObjectAttributes>(data.Members.Count);
        foreach (var m in data.Members)
        {
            // Members are fitted without an annotation-style override.
            PayloadCodec.FitToDocument(m, _doc, Guid.Empty);
            var part = ToLocal(m);
            if (part is null)
            {
                Notice?.Invoke($"Block \"{data.Name}\" uses block \"{m.BlockName}\", which isn't in this model: that part is left out.");
                continue;
            }
            var attrs = new ObjectAttributes();
            // Each member's layer goes through LayerIndexFor, which may add a placeholder layer.
            PayloadCodec.ApplyAttributes(m, attrs, _doc, LayerIndexFor(m.LayerId), _ids.ToLocalText);
            geometry.Add(part);
            attributes.Add(attrs);
        }
        if (existing is null)
        {
            var freeName = FreeBlockName(data.Name, Guid.Empty);
            // New definitions use the origin as base point and a free name.
            var added = _doc.InstanceDefinitions.Add(freeName, data.Description, Point3d.Origin, geometry, attributes);
            if (added < 0)
            {
                Notice?.Invoke("Couldn't add block definition \"" + data.Name + "\" from the session.");
                return ApplyResult.Failed;
            }
            // The mapped local id is read back from the table.
            var found = _doc.InstanceDefinitions[added];
            _ids.Map(RecordKind.BlockDefinition, change.Key.Id, found.Id);
            if (!string.Equals(freeName, data.Name, StringComparison.Ordinal))
                _wantedBlockNames[found.Id] = data.Name;
        }
        else
        {
            // The members are replaced first; name and description are rewritten only if either
            // differs.
            _doc.InstanceDefinitions.ModifyGeometry(existing.Index, geometry, attributes);
            var freeName = FreeBlockName(data.Name, existing.Id);
            if (existing.Name != freeName || (existing.Description ?? "") != data.Description)
                _doc.InstanceDefinitions.Modify(existing.Index, freeName, data.Description, true);
            // Another block may hold the name for now.
            if (string.Equals(freeName, data.Name, StringComparison.Ordinal))
                _wantedBlockNames.Remove(existing.Id);
            else
                _wantedBlockNames[existing.Id] = data.Name;
        }
        // Objects of this block that arrived before it did can now be added.
        if (_waitingObjects.Remove(change.Key.Id, out var held))
            foreach (var instance in held.Values)
                ApplyObject(instance);
        return ApplyResult.Applied;
    }

    /// <summary>
    /// Example: "Door" held by another live definition gives "Door (2)", or "Door (3)" if that is
    /// held too. Deleted definitions and the item itself don't count.
    /// </summary>
    private string FreeBlockName(string wanted, Guid self)
    {
        bool Taken(string name)
        {
            var hit = _doc.InstanceDefinitions.Find(name);
            return hit is not null && hit.Id != self && !hit.IsDeleted;
        }
        if (!Taken(wanted)) return wanted;
        for (int n = 2; ; n++)
        {
            var candidate = $"{wanted} ({n})";
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>
    /// An entry goes when its block is gone or the rename succeeds; it stays while the name is held
    /// or Modify refuses.
    /// </summary>
    private void RenameWaitingBlocks()
    {
        foreach (var (id, wanted) in _wantedBlockNames.ToList())
        {
            var block = _doc.InstanceDefinitions.Find(id, true);
            if (block is null) { _wantedBlockNames.Remove(id); continue; }
            // The name is applied only if it is free as wanted, not as a numbered variant.
            if (FreeBlockName(wanted, id) != wanted) continue;
            if (_doc.InstanceDefinitions.Modify(block.Index, wanted, block.Description, true))
                _wantedBlockNames.Remove(id);
        }
    }

    // ------------------------------------------------------------------ styles

    private IEnumerable<ModelComponent> StylesOf(RecordKind kind) => (kind switch
    {
        RecordKind.AnnotationStyle => (IEnumerable<ModelComponent?>)_doc.DimStyles,
        RecordKind.Linetype => _doc.Linetypes,
        RecordKind.HatchPattern => _doc.HatchPatterns,
        _ => [],
    }).Where(s => s is not null && !s.IsDeleted && !s.IsReference)!;

    /// <summary>
    /// A linear scan of the live styles of that kind; an empty id gives null.
    /// </summary>
    private ModelComponent? FindStyle(RecordKind kind, Guid localId) =>
        localId == Guid.Empty ? null : StylesOf(kind).FirstOrDefault(s => s.Id == localId);

    /// <summary>
    /// Throws for any other component type.
    /// </summary>
    private byte[] EncodeStyle(RecordKind kind, ModelComponent style) => style switch
    {
        DimensionStyle d => StyleCodec.EncodeAnnotationStyle(d, this),
        Linetype l => StyleCodec.EncodeLinetype(l),
        HatchPattern h => StyleCodec.EncodeHatchPattern(h),
        _ => throw new ArgumentException($"Not a style: {kind}"),
    };

    /// <summary>
    /// Reading a style claims it for the session; refs add the parent of a child annotation style
    /// and each distinct arrow block that exists.
    /// </summary>
    private LocalRecord? ReadStyle(RecordKind kind, Guid sessionId)
    {
        var style = FindStyle(kind, _ids.ToLocal(kind, sessionId));
        if (style is null) return null;
        _sessionStyles.Add(style.Id);
        var refs = new List<RecordKey>();
        if (style is DimensionStyle d)
        {
            if (d.IsChild && FindStyle(RecordKind.AnnotationStyle, d.ParentId) is not null)
                refs.Add(new RecordKey(RecordKind.AnnotationStyle, AnnotationStyleOf(d.ParentId)));
            foreach (var block in StyleCodec.ArrowBlocks(d).Where(b => b != Guid.Empty).Distinct())
                if (_doc.InstanceDefinitions.Find(block, true) is not null)
                    refs.Add(new RecordKey(RecordKind.BlockDefinition, BlockOf(block)));
        }
        return new LocalRecord(EncodeStyle(kind, style), refs.ToArray());
    }

    private ApplyResult ApplyStyle(Change change)
    {
        RecordKind kind = change.Key.Kind;
        // Looks up the local style through the map; if unmapped, the takeover below may still find
        // one.
        var existing = FindStyle(kind, _ids.ToLocal(kind, change.Key.Id));
        if (change.Deleted)
        {
            if (existing is null) return ApplyResult.Applied;
            // Forgotten in both sets before deleting, so a later scan does not report it as gone.
            _seenStyles.Remove(new RecordKey(kind, existing.Id));
            _sessionStyles.Remove(existing.Id);
            return DeleteStyle(existing) ? ApplyResult.Applied : ApplyResult.DeferredRetry;
        }
        var data = kind switch
        {
            RecordKind.AnnotationStyle => StyleCodec.DecodeAnnotationStyle(change.Payload),
            RecordKind.Linetype => StyleCodec.DecodeLinetype(change.Payload),
            _ => StyleCodec.DecodeHatchPattern(change.Payload),
        };
        if (data is null)
        {
            Notice?.Invoke("Skipped a style this version of BravaVex can't read: update BravaVex.");
            return ApplyResult.Failed;
        }
        // A style not yet mapped takes over a local one of the same name that
        // no session style has claimed.
        if (existing is null)
            existing = StylesOf(kind).FirstOrDefault(
                s => !_sessionStyles.Contains(s.Id) &&
                     string.Equals(s.Name, data.Name, StringComparison.OrdinalIgnoreCase));
        // Excludes the style being updated so it can keep its own name.
        var name = FreeStyleName(kind, data.Name, existing?.Id ?? Guid.Empty);
        Guid localId;
        switch (kind)
        {
            case RecordKind.AnnotationStyle:
            {
                // A copy of the existing style is edited, so fields the payload omits keep their
                // local values.
                var style = (existing as DimensionStyle)?.Duplicate() ?? new DimensionStyle();
                // Arrow block ids in the payload are mapped to local block ids.
                StyleCodec.ApplyAnnotationStyle(data, style, block => _ids.ToLocal(RecordKind.BlockDefinition, block));
                // ApplyAnnotationStyle reset the name to the designer's; the
                // freed one goes on afterwards.
                style.Name = name;
                if (existing is not null)
                {
                    // Modify keeps the style's id, which annotations refer to.
                    _doc.DimStyles.Modify(style, existing.Id, true);
                    localId = existing.Id;
                }
                else
                {
                    // A new style is given the session id, and the id actually stored is read back
                    // from the table.
                    style.Id = change.Key.Id;
                    var added = _doc.DimStyles.Add(style, false);
                    localId = added < 0 ? Guid.Empty : _doc.DimStyles.FindIndex(added)?.Id ?? Guid.Empty;
                }
                break;
            }
            case RecordKind.Linetype:
            {
                // A copy of the existing linetype is edited, as with annotation styles.
                var linetype = existing as Linetype is { } current ? new Linetype(current) : new Linetype();
                StyleCodec.ApplyLinetype(data, linetype);
                linetype.Name = name;
                if (existing is not null)
                {
                    _doc.Linetypes.Modify(linetype, existing.Index, true);
                    localId = existing.Id;
                }
                else
                {
                    linetype.Id = change.Key.Id;
                    var added = _doc.Linetypes.Add(linetype);
                    localId = added < 0 ? Guid.Empty : _doc.Linetypes.FindIndex(added)?.Id ?? Guid.Empty;
                }
                break;
            }
            default:
            {
                // Unlike the other two kinds, a hatch pattern is always built new, so fields the
                // payload omits take defaults even when updating.
                var pattern = new HatchPattern();
                StyleCodec.ApplyHatchPattern(data, pattern);
                pattern.Name = name;
                if (existing is not null)
                {
                    _doc.HatchPatterns.Modify(pattern, existing.Index, true);
                    localId = existing.Id;
                }
                else
                {
                    pattern.Id = change.Key.Id;
                    var added = _doc.HatchPatterns.Add(pattern);
                    localId = added < 0 ? Guid.Empty : _doc.HatchPatterns.FindIndex(added)?.Id ?? Guid.Empty;
                }
                break;
            }
        }
        // Guid.Empty means the table refused the new style.
        if (localId == Guid.Empty)
        {
            Notice?.Invoke($"Couldn't add {Describe(kind)} \"{data.Name}\" from the session.");
            return ApplyResult.Failed;
        }
        _ids.Map(kind, change.Key.Id, localId);
        // Mapped and claimed, so no later takeover by name picks it.
        _sessionStyles.Add(localId);
        // Read back what is now in the document: any field this edition drops
        // would otherwise send the same style again on every check.
        var stored = FindStyle(kind, localId);
        if (stored is not null)
            _seenStyles[new RecordKey(kind, localId)] = EncodeStyle(kind, stored);
        return ApplyResult.Applied;
    }

    private static string Describe(RecordKind kind) => kind switch
    {
        RecordKind.AnnotationStyle => "annotation style",
        RecordKind.Linetype => "linetype",
        _ => "hatch pattern",
    };

    /// <summary>
    /// False when the style can't go yet, which the caller turns into a retry.
    /// </summary>
    private bool DeleteStyle(ModelComponent style)
    {
        if (style is DimensionStyle d)
        {
            // The current annotation style first hands over to any other live one; with none, or
            // if that fails, nothing is deleted.
            if (_doc.DimStyles.CurrentIndex == d.Index &&
                (StylesOf(RecordKind.AnnotationStyle).FirstOrDefault(s => s.Id != d.Id) is not { } other ||
                 !_doc.DimStyles.SetCurrent(other.Index, true))) return false;
            return _doc.DimStyles.Delete(d.Index, true);
        }
        if (style is Linetype l)
            return _doc.Linetypes.CurrentLinetypeIndex != l.Index && _doc.Linetypes.Delete(l.Index, true);
        return style is HatchPattern h && _doc.HatchPatterns.Delete(h.Index, true);
    }

    /// <summary>
    /// Case-insensitive, among live styles of the same kind, ignoring the style itself; numbering
    /// works as in FreeBlockName.
    /// </summary>
    private string FreeStyleName(RecordKind kind, string wanted, Guid self)
    {
        bool Taken(string name) =>
            StylesOf(kind).Any(s => s.Id != self && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (!Taken(wanted)) return wanted;
        for (int n = 2; ; n++)
        {
            var candidate = $"{wanted} ({n})";
            if (!Taken(candidate)) return candidate;
        }
    }

    // ----------------------------------------------------------- presentation

    // Styles changed since what was last seen: sending every style on every poll
    // would be wasteful, and comparing the encodings keeps this edition's own
    // writes from bouncing back.
    private void CheckStyles()
    {
        // Skipped while applying, after Dispose, without a client, or within 500 ms of the last
        // scan.
        if (_applying || _disposed || _client is null) return;
        var now = Environment.TickCount64;
        if (now - _lastStyleCheck < 500) return;
        _lastStyleCheck = now;
        var present = new HashSet<RecordKey>();
        foreach (var kind in StyleKinds)
            foreach (var style in StylesOf(kind))
            {
                var key = new RecordKey(kind, style.Id);
                // Added before encoding, so a style that fails to encode is skipped for this scan
                // but not reported as deleted.
                present.Add(key);
                byte[] encoded;
                try { encoded = EncodeStyle(kind, style); } catch (Exception) { continue; }
                // New or changed encodings are stored and marked dirty by session id.
                if (!_seenStyles.TryGetValue(key, out var seen) || !seen.AsSpan().SequenceEqual(encoded))
                {
                    _seenStyles[key] = encoded;
                    _client.MarkDirty(new RecordKey(kind, _ids.ToSession(kind, style.Id)));
                }
            }
        // Styles can be deleted anywhere; anything gone since last seen is news.
        foreach (var gone in _seenStyles.Keys.Where(k => !present.Contains(k)).ToList())
        {
            _seenStyles.Remove(gone);
            _client.MarkDirty(new RecordKey(gone.Kind, _ids.ToSession(gone.Kind, gone.Id)));
        }
    }

    // --------------------------------------------------------- paper and pages

    private ApplyResult ApplyLayout(Change change)
    {
        var localId = _ids.ToLocal(RecordKind.Layout, change.Key.Id);
        var existing = FindLayout(localId);
        _layoutsApplied = true;
        if (change.Deleted)
        {
            _waitingObjects.Remove(change.Key.Id);
            // An unknown page is just forgotten.
            if (existing is null) { _knownLayouts.Remove(localId); return ApplyResult.Applied; }
            // Objects still on the page must leave it first.
            if (HasObjectsOn(localId)) return ApplyResult.DeferredRetry;
            _seenLayouts.Remove(localId);
            _knownLayouts.Remove(localId);
            _wantedPageNumbers.Remove(localId);
            return existing.Close() ? ApplyResult.Applied : ApplyResult.DeferredRetry;
        }
        var data = PayloadCodec.DecodeLayout(change.Payload);
        if (data is null)
        {
            Notice?.Invoke("Skipped a layout this version of BravaVex can't read: update BravaVex.");
            return ApplyResult.Failed;
        }
        // A page this adapter knew that has been closed here is not reopened.
        if (existing is null && _knownLayouts.Contains(localId)) return ApplyResult.Failed;
        // Its own drawing units may not match the designer's.
        if (_doc.PageUnitSystem != data.PageUnits)
            _doc.AdjustPageUnitSystem(data.PageUnits, scale: false);
        if (existing is null)
        {
            // Remembered because adding a page changes the active view.
            var previous = _doc.Views.ActiveView;
            existing = _doc.Views.AddPageView(data.Name, data.Width, data.Height);
            if (existing is null)
            {
                Notice?.Invoke("Couldn't add layout \"" + data.Name + "\" from the session.");
                return ApplyResult.Failed;
            }
            // A page is mapped by its main viewport's id.
            _ids.Map(RecordKind.Layout, change.Key.Id, existing.MainViewport.Id);
            _knownLayouts.Add(existing.MainViewport.Id);
            // AddPageView makes the new page current; put the previous view back.
            if (previous is not null && previous.RuntimeSerialNumber != existing.RuntimeSerialNumber)
                _doc.Views.ActiveView = previous;
        }
        else
        {
            // Each property is written only if it differs.
            if (existing.PageName != data.Name) existing.PageName = data.Name;
            if (existing.PageWidth != data.Width) existing.PageWidth = data.Width;
            if (existing.PageHeight != data.Height) existing.PageHeight = data.Height;
        }
        // The number is held for SettleLayouts, since the pages it depends on may not exist yet.
        _wantedPageNumbers[existing.MainViewport.Id] = data.PageNumber;
        // Objects that were arriving before their page did are added now.
        if (_waitingObjects.Remove(change.Key.Id, out var waiting))
            foreach (var instance in waiting.Values)
                ApplyObject(instance);
        return ApplyResult.Applied;
    }

    // Once the table has settled: a page number beyond the pages that exist so
    // far does not hold, so the numbers are written again in ascending order.
    private void SettleLayouts()
    {
        // Example: three pages exist and the wanted numbers are A 2 and B 0; B is set to 0 first,
        // then A to 2. A number of 3 or more, or below 0, is skipped.
        _layoutsApplied = false;
        var pages = _doc.Views.GetPageViews();
        foreach (var (id, number) in _wantedPageNumbers.OrderBy(p => p.Value).ToList())
        {
            var page = FindLayout(id);
            if (page is not null && number >= 0 && number < pages.Length && page.PageNumber != number)
                page.PageNumber = number;
        }
        _wantedPageNumbers.Clear();
        // Every page is encoded again, so the next CheckLayouts does not send the applied state
        // back.
        foreach (var page in pages)
            _seenLayouts[page.MainViewport.Id] = PayloadCodec.EncodeLayout(page, _doc);
    }

    // Pages raise no events: each poll compares them with what was last seen.
    private void CheckLayouts()
    {
        // Skipped while applying, after Dispose, or without a client.
        if (_applying || _disposed || _client is null) return;
        var pages = _doc.Views.GetPageViews();
        // With no pages now and none seen before, there is nothing to compare.
        if (pages.Length == 0 && _seenLayouts.Count == 0) return;
        var open = new HashSet<Guid>();
        foreach (var page in pages)
        {
            var viewportId = page.MainViewport.Id;
            open.Add(viewportId);
            // Any page open here becomes known, including pages added locally.
            _knownLayouts.Add(viewportId);
            var encoded = PayloadCodec.EncodeLayout(page, _doc);
            if (!_seenLayouts.TryGetValue(viewportId, out var seen) || !seen.AsSpan().SequenceEqual(encoded))
            {
                _seenLayouts[viewportId] = encoded;
                _client.MarkDirty(new RecordKey(RecordKind.Layout, LayoutOf(viewportId)));
            }
        }
        // Seen pages that are no longer open were closed here.
        foreach (var id in _seenLayouts.Keys.Where(id => !open.Contains(id)).ToList())
        {
            // Closed here. Once nothing synced is left on it, whatever was
            // recorded on it is sent again and the page's deletion goes out;
            // until then it stays seen, so later polls come back to it.
            if (!HasObjectsOn(id))
            {
                _seenLayouts.Remove(id);
                _knownLayouts.Remove(id);
                foreach (var on in _onLayout.Where(p => p.Value == id).ToList())
                {
                    _onLayout.Remove(on.Key);
                    _client.MarkDirty(new RecordKey(RecordKind.Object, _ids.ToSession(RecordKind.Object, on.Key)));
                }
                _client.MarkDirty(new RecordKey(RecordKind.Layout, LayoutOf(id)));
            }
        }
    }

    /// <summary>
    /// Stale entries are ignored: only a live page-space object still on that viewport counts.
    /// </summary>
    private bool HasObjectsOn(Guid localViewportId)
    {
        foreach (var (localId, vp) in _onLayout)
        {
            if (vp != localViewportId) continue;
            var obj = _doc.Objects.FindId(localId);
            if (obj is not null && !obj.IsDeleted && obj.Attributes.Space == ActiveSpace.PageSpace &&
                obj.Attributes.ViewportId == localViewportId) return true;
        }
        return false;
    }

    // The objects on one page, its details included.
    private IEnumerable<RhinoObject> ObjectsOn(RhinoPageView page)
    {
        // The same exclusions as in EnumerateKeys, limited to this page's main viewport.
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = true,
            ActiveObjects = true,
            ReferenceObjects = false,
            IdefObjects = false,
            DeletedObjects = false,
            IncludeLights = false,
            IncludeGrips = false,
            IncludePhantoms = false,
            ViewportFilter = page.MainViewport,
        };
        // Page space only: the viewport filter also passes model objects.
        foreach (var obj in _doc.Objects.GetObjectList(settings))
            if (obj.Attributes.Space == ActiveSpace.PageSpace) yield return obj;
        // Details are yielded as well, so one may come out twice; EnumerateKeys dedupes.
        foreach (var detail in page.GetDetailViews())
            yield return detail;
    }

    // ----------------------------------------------------------------- details

    private ApplyResult ApplyDetail(Guid sessionId, RhinoObject? existing, PayloadCodec.ObjectData data,
        PayloadCodec.DetailData view, RhinoPageView? page, ObjectAttributes attributes)
    {
        // The frame's rectangle comes from the payload geometry's bounding box.
        var box = data.Geometry.GetBoundingBox(accurate: true);
        var detail = existing as DetailViewObject;
        // A local object of another type under this id is removed, and a new detail is made.
        if (existing is not null && detail is null) RemoveForReplacing(existing);
        var fresh = detail is null;
        if (detail is null)
        {
            // ApplyObject waits until the page view exists before calling here, so page is set
            // when a detail is created.
            detail = page!.AddDetailView(data.Name, new Point2d(box.Min.X, box.Min.Y),
                new Point2d(box.Max.X, box.Max.Y), DefinedViewportProjection.Top);
            if (detail is null)
            {
                Notice?.Invoke("Couldn't add a detail to layout \"" + page.PageName + "\" from the session.");
                return ApplyResult.Failed;
            }
            _ids.Map(RecordKind.Object, sessionId, detail.Id);
        }
        else
        {
            // A moved or resized frame arrives as a different rectangle.
            var frame = detail.Geometry.GetBoundingBox(true);
            // The tolerance is at least 1e-9, so a zero page tolerance still allows rounding.
            double absolute = Math.Max(_doc.PageAbsoluteTolerance, 1e-9);
            if (frame.Min.DistanceTo(box.Min) > absolute || frame.Max.DistanceTo(box.Max) > absolute)
            {
                // Scaled from the existing corners onto the new ones.
                var fromW = frame.Max.X - frame.Min.X;
                var fromH = frame.Max.Y - frame.Min.Y;
                // A frame with no width or height is left as it is.
                if (fromW > 0 && fromH > 0)
                {
                    var onPage = Transform.Translation(box.Min - frame.Min) *
                                 Transform.Scale(new Plane(frame.Min, Vector3d.ZAxis),
                                     (box.Max.X - box.Min.X) / fromW, (box.Max.Y - box.Min.Y) / fromH, 1);
                    var resized = _doc.Objects.Transform(detail.Id, onPage, true);
                    // If the transform gives a new id, the session id is mapped to it and the old
                    // id's page and view entries are dropped.
                    if (resized != Guid.Empty && resized != detail.Id)
                    {
                        _ids.Map(RecordKind.Object, sessionId, resized);
                        _onLayout.Remove(detail.Id);
                        _detailViews.Remove(detail.Id);
                    }
                    detail = _doc.Objects.FindId(resized == Guid.Empty ? detail.Id : resized) as DetailViewObject
                             ?? detail;
                }
            }
        }
        // Only a new detail gets the incoming view; an existing one keeps its local view.
        if (fresh)
        {
            ApplyView(detail, view);
            _detailViews[detail.Id] = view;
        }
        _onLayout[detail.Id] = page!.MainViewport.Id;
        // The detail's own id, so ModifyAttributes does not try to change it.
        attributes.ObjectId = detail.Id;
        _doc.Objects.ModifyAttributes(detail.Id, attributes, quiet: true);
        return ApplyResult.Applied;
    }

    /// <summary>
    /// Returns the cached view, or reads it from the detail and caches it.
    /// </summary>
    private PayloadCodec.DetailData ViewOf(DetailViewObject detail)
    {
        if (_detailViews.TryGetValue(detail.Id, out var known)) return known;
        var it = PayloadCodec.DetailData.Of(detail);
        _detailViews[detail.Id] = it;
        return it;
    }

    /// <summary>
    /// Encodes with the cached view, so a detail sends the view it was first read or created with.
    /// </summary>
    private byte[]? EncodeDetail(DetailViewObject detail) =>
        PayloadCodec.EncodeObject(detail, _doc, this, ViewOf(detail));

    private static void ApplyView(DetailViewObject detail, PayloadCodec.DetailData d)
    {
        // A locked projection is unlocked first so the camera can be set.
        if (detail.DetailGeometry is { IsProjectionLocked: true } geometry)
        {
            geometry.IsProjectionLocked = false;
            detail.CommitChanges();
        }
        var viewport = detail.Viewport;
        // Projection is switched only when it differs.
        if (viewport.IsPerspectiveProjection != d.Perspective)
        {
            if (d.Perspective) viewport.ChangeToPerspectiveProjection(true, d.LensLength);
            else viewport.ChangeToParallelProjection(true);
        }
        viewport.SetCameraLocations(d.Target, d.Location);
        viewport.CameraUp = d.Up;
        // A parallel viewport's definition is the frustum it is showing, so that
        // is restored as well.
        if (d.Perspective) viewport.Camera35mmLensLength = d.LensLength;
        else if (d.Right > d.Left && d.Top > d.Bottom &&
                 viewport.GetFrustum(out _, out _, out _, out _, out var near, out var far))
        {
            var info = new ViewportInfo(viewport);
            if (info.SetFrustum(d.Left, d.Right, d.Bottom, d.Top, near, far))
                viewport.SetViewProjection(info, false);
        }
        // A display mode that can't be found here is left as it is.
        if (d.DisplayModeId != Guid.Empty && viewport.DisplayMode?.Id != d.DisplayModeId)
            if (DisplayModeDescription.GetDisplayMode(d.DisplayModeId) is { } shading)
                viewport.DisplayMode = shading;
        detail.CommitViewportChanges();
        // Locked again last, once the view is in place.
        if (d.Locked && detail.DetailGeometry is { } frame)
        {
            frame.IsProjectionLocked = true;
            detail.CommitChanges();
        }
    }

    // ------------------------------------------------------------------ layers

    private ApplyResult ApplyLayer(Change change)
    {
        // Maps the id and flags undo, then deletes, adopts by name, adds, or updates the layer.
        var localId = _ids.ToLocal(RecordKind.Layer, change.Key.Id);
        // Someone else changing a layer edited here makes the local undo unsafe.
        if (_touchedLayers.Contains(localId)) _clearUndo = true;
        var existing = FindLayer(localId);

        if (change.Deleted)
        {
            // An absent or deleted layer counts as already deleted.
            if (existing is null || existing.IsDeleted) return ApplyResult.Applied;
            // The active layer cannot be deleted: move away from it first.
            if (_doc.Layers.CurrentLayerIndex == existing.Index && !MoveCurrentLayerAwayFrom(existing))
                return ApplyResult.DeferredRetry;
            _wantedLayerNames.Remove(existing.Id);
            return _doc.Layers.Delete(existing.Index, true)
                ? ApplyResult.Applied : ApplyResult.DeferredRetry;
        }

        var data = PayloadCodec.DecodeLayer(change.Payload);
        if (data is null) return ApplyResult.Failed;
        // The parent goes through LayerIndexFor, so a parent that has not arrived gets a
        // placeholder.
        var parentId = data.ParentId == Guid.Empty ? Guid.Empty
            : _doc.Layers[LayerIndexFor(data.ParentId)].Id;

        // Adopt a layer of the same name under the same parent rather than
        // creating a second one. Each local layer is claimed at most once,
        // else two session layers would meet in one of them while the other
        // never appeared.
        if (existing is null && AdoptLayersByName)
        {
            existing = _doc.Layers
                .FirstOrDefault(l => !l.IsDeleted && !l.IsReference && l.ParentLayerId == parentId &&
                    !_adoptedLayers.Contains(l.Id) &&
                    string.Equals(l.Name, data.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) _ids.Map(RecordKind.Layer, change.Key.Id, existing.Id);
        }

        if (existing is null)
        {
            var added = new Layer();
            PayloadCodec.ApplyLayer(data, added, _doc);
            added.ParentLayerId = parentId;
            // A free name under the parent; the wanted name is kept if it differs.
            added.Name = FreeLayerName(parentId, data.Name, Guid.Empty);
            // The new layer is given the session id, and the id actually stored is mapped.
            added.Id = change.Key.Id;
            var index = _doc.Layers.Add(added);
            if (index < 0) return ApplyResult.Failed;
            var layer = _doc.Layers[index];
            _ids.Map(RecordKind.Layer, change.Key.Id, layer.Id);
            _adoptedLayers.Add(layer.Id);
            if (!string.Equals(layer.Name, data.Name, StringComparison.Ordinal))
                _wantedLayerNames[layer.Id] = data.Name;
            return ApplyResult.Applied;
        }

        // Claimed so that no later adoption by name picks it again.
        _adoptedLayers.Add(existing.Id);
        PayloadCodec.ApplyLayer(data, existing, _doc);
        // Re-parented, unless that would make the layer its own parent.
        if (existing.ParentLayerId != parentId && parentId != existing.Id)
            existing.ParentLayerId = parentId;
        // Computed under the layer's parent after any re-parenting.
        var freeName = FreeLayerName(existing.ParentLayerId, data.Name, existing.Id);
        if (existing.Name != freeName) existing.Name = freeName;
        if (!string.Equals(freeName, data.Name, StringComparison.Ordinal))
            _wantedLayerNames[existing.Id] = data.Name;
        else
            _wantedLayerNames.Remove(existing.Id);
        return ApplyResult.Applied;
    }

    // A layer with the same name under the same parent would collide, so the
    // incoming name is changed until it is unique there.
    private string FreeLayerName(Guid parentId, string wanted, Guid self)
    {
        bool Taken(string name) => _doc.Layers.Any(l => !l.IsDeleted && l.Id != self &&
            l.ParentLayerId == parentId && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (!Taken(wanted)) return wanted;
        for (int n = 2; ; n++)
        {
            var candidate = $"{wanted} ({n})";
            if (!Taken(candidate)) return candidate;
        }
    }

    // Gives layers their wanted names once no other layer under the same
    // parent holds them.
    private void RenameWaitingLayers()
    {
        // An entry goes when its layer is gone or the name reads back as wanted; it stays while
        // the name is held or did not take.
        foreach (var (id, wanted) in _wantedLayerNames.ToList())
        {
            var layer = FindLayer(id);
            if (layer is null) { _wantedLayerNames.Remove(id); continue; }
            if (FreeLayerName(layer.ParentLayerId, wanted, layer.Id) != wanted) continue;
            layer.Name = wanted;
            if (string.Equals(layer.Name, wanted, StringComparison.Ordinal))
                _wantedLayerNames.Remove(id);
        }
    }

    // Any layer outside the one about to go will do as current: visible,
    // unlocked ones first, then those the session knows.
    private bool MoveCurrentLayerAwayFrom(Layer leaving)
    {
        // Candidates exclude the leaving layer and every layer inside it; visible, unlocked layers
        // come first, then those claimed by the session, and the first one accepted becomes
        // current.
        foreach (var candidate in _doc.Layers
                     .Where(l => !l.IsDeleted && !l.IsReference && l.Index != leaving.Index && !IsInside(l, leaving))
                     .OrderBy(l => l.IsVisible && !l.IsLocked ? 0 : 1)
                     .ThenBy(l => _adoptedLayers.Contains(l.Id) ? 0 : 1)
                     .ToList())
            if (_doc.Layers.SetCurrentLayerIndex(candidate.Index, quiet: true)) return true;
        return false;
    }

    private bool IsInside(Layer layer, Layer ancestor)
    {
        var parentId = layer.ParentLayerId;
        // Walks the parent chain at most 100 steps, and stops at a missing parent.
        for (int guard = 0; parentId != Guid.Empty && guard < 100; guard++)
        {
            if (parentId == ancestor.Id) return true;
            var parent = FindLayer(parentId);
            parentId = parent?.ParentLayerId ?? Guid.Empty;
        }
        return false;
    }

    private Layer? FindLayer(Guid localId)
    {
        // Deleted layers are ignored; -1 means not found.
        var index = _doc.Layers.Find(localId, true, -1);
        return index >= 0 ? _doc.Layers[index] : null;
    }

    // After an apply: the local undo records cannot be played against what
    // someone else has changed.
    private void ClearUndo()
    {
        // Resets the flag and every touched set once the document's undo records are cleared, then
        // tells the user.
        _clearUndo = false;
        _doc.ClearUndoRecords(true);
        _touchedObjects.Clear();
        _touchedLayers.Clear();
        _touchedBlocks.Clear();
        _touchedPlugInData.Clear();
        Notice?.Invoke("Undo can't go back past this point: something you had edited was changed by someone else, or put back by the session.");
    }
}
