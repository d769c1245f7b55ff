// Stand-in for the Rhino host (RhinoCommon), not the real library: the document's tables.
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Current }
    public enum InstanceDefinitionTableEventType { Added, Deleted, Undeleted, Modified }

    public class LayerTableEventArgs(RhinoDoc document, LayerTableEventType eventType, int layerIndex) : EventArgs
    {
        public RhinoDoc? Document { get; } = document;
        public LayerTableEventType EventType { get; } = eventType;
        public int LayerIndex { get; } = layerIndex;
    }

    public class InstanceDefinitionTableEventArgs(RhinoDoc document, InstanceDefinitionTableEventType eventType, int index) : EventArgs
    {
        public RhinoDoc? Document { get; } = document;
        public InstanceDefinitionTableEventType EventType { get; } = eventType;
        public int InstanceDefinitionIndex { get; } = index;
    }
}

namespace Rhino
{
    public partial class RhinoDoc
    {
        public class ObjectTable(RhinoDoc doc)
        {
            private readonly List<RhinoObject> _objects = [];
            public int Count => _objects.Count(o => !o.IsDeleted);
            public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);
            public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected && !o.IsDeleted).ToList();

            public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.Where(o =>
                (settings.DeletedObjects || !o.IsDeleted) &&
                (settings.ViewportFilter is { } viewport
                    ? o.Attributes.Space == ActiveSpace.ModelSpace || o.Attributes.ViewportId == viewport.Id
                    : o.Attributes.Space == ActiveSpace.ModelSpace)).ToList();

            public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
            {
                var obj = RhinoObject.Of(geometry);
                obj.Id = attributes.ObjectId == Guid.Empty || FindId(attributes.ObjectId) is not null ? Guid.NewGuid() : attributes.ObjectId;
                obj.Geometry = geometry.Duplicate();
                obj.Attributes = attributes.Duplicate();
                obj.Attributes.ObjectId = obj.Id;
                obj.Document = doc;
                _objects.Add(obj);
                doc.Modified = true;
                AddRhinoObject?.Invoke(this, new(obj));
                return obj.Id;
            }

            public Guid AddInstanceObject(int definitionIndex, Transform xform, ObjectAttributes attributes) =>
                doc.InstanceDefinitions.FindIndex(definitionIndex) is { IsDeleted: false } definition
                    ? Add(new InstanceReferenceGeometry(definition.Id, xform), attributes) : Guid.Empty;

            public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
            {
                if (FindId(obj.Id) is not { IsDeleted: false } existing) return false;
                if (existing.Selected) Select(existing.Id, false, true);
                existing.IsDeleted = true;
                doc.Modified = true;
                DeleteRhinoObject?.Invoke(this, new(existing));
                return true;
            }

            public bool Replace(Guid id, GeometryBase geometry, bool ignoreModes)
            {
                if (FindId(id) is not { IsDeleted: false } old) return false;
                var replacement = RhinoObject.Of(geometry);
                replacement.Id = id;
                replacement.Geometry = geometry.Duplicate();
                replacement.Attributes = old.Attributes;
                replacement.Document = doc;
                replacement.Selected = old.Selected;
                if (old is DetailViewObject { Viewport: var view } && replacement is DetailViewObject detail) detail.Viewport = view;
                _objects[_objects.IndexOf(old)] = replacement;
                doc.Modified = true;
                ReplaceRhinoObject?.Invoke(this, new(old, replacement));
                return true;
            }

            public Guid Transform(Guid id, Transform xform, bool deleteOriginal)
            {
                var geometry = FindId(id)?.Geometry?.Duplicate();
                // deleteOriginal is ignored: the object is always replaced in place under the same
                // id, whereas RhinoCommon adds a transformed copy with a new id when it is false.
                return geometry is not null && geometry.Transform(xform) && Replace(id, geometry, true) ? id : Guid.Empty;
            }

            public void ModifyAttributes(RhinoObject obj, ObjectAttributes attributes, bool quiet) => ModifyAttributes(obj.Id, attributes, quiet);

            public void ModifyAttributes(Guid id, ObjectAttributes attributes, bool quiet)
            {
                if (FindId(id) is not { IsDeleted: false } obj) return;
                obj.Attributes = attributes.Duplicate();
                obj.Attributes.ObjectId = id;
                doc.Modified = true;
                ModifyObjectAttributes?.Invoke(this, new(obj));
            }

            public void Select(Guid id, bool select, bool syncHighlight)
            {
                if (FindId(id) is not { IsDeleted: false } obj || obj.Selected == select) return;
                obj.Selected = select;
                (select ? SelectObjects : DeselectObjects)?.Invoke(this, new(doc));
            }

            public bool Purge(RhinoObject obj) => _objects.Remove(obj);

            internal void SelectAll(bool select)
            {
                foreach (var obj in _objects.Where(o => !o.IsDeleted && o.Selected != select).ToList())
                    if (select) Select(obj.Id, true, true);
                    else obj.Selected = false;
                if (!select) DeselectAllObjects?.Invoke(this, new(doc));
            }
        }

        public class LayerTable(RhinoDoc doc) : IEnumerable<Layer>
        {
            private readonly List<Layer> _layers = [];
            public int Count => _layers.Count;
            public Layer this[int index] => _layers[index];
            public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;
            public int Find(Guid id, bool includeDeleted, int notFoundReturnValue) => _layers.FindIndex(l => l.Id == id && (includeDeleted || !l.IsDeleted)) is var i and >= 0 ? i : notFoundReturnValue;
            public int CurrentLayerIndex { get; private set; }

            public bool SetCurrentLayerIndex(int index, bool quiet)
            {
                if (FindIndex(index) is not { IsDeleted: false }) return false;
                CurrentLayerIndex = index;
                Raise(LayerTableEventType.Current, index);
                return true;
            }

            public int Add(Layer layer)
            {
                if (layer.Name.Length == 0 || _layers.Any(l => l.Id == layer.Id || !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId
                        && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
                var added = layer.Copy();
                added.Index = _layers.Count;
                added.IsDeleted = false;
                added.Doc = doc;
                _layers.Add(added);
                Raise(LayerTableEventType.Added, added.Index);
                return added.Index;
            }

            public bool Delete(int index, bool quiet)
            {
                // A layer that still holds objects is deleted here too; RhinoCommon refuses to
                // delete such a layer.
                if (index == CurrentLayerIndex || FindIndex(index) is not { IsDeleted: false } layer) return false;
                layer.IsDeleted = true;
                Raise(LayerTableEventType.Deleted, index);
                return true;
            }

            internal void Raise(LayerTableEventType type, int index)
            {
                doc.Modified = true;
                LayerTableEvent?.Invoke(this, new(doc, type, index));
            }

            public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class InstanceDefinitionTable(RhinoDoc doc) : IEnumerable<InstanceDefinition>
        {
            private readonly List<InstanceDefinition> _definitions = [];
            public int Count => _definitions.Count;
            public InstanceDefinition this[int index] => _definitions[index];
            internal InstanceDefinition? FindIndex(int index) => index >= 0 && index < Count ? _definitions[index] : null;
            public InstanceDefinition? Find(Guid id, bool includeDeleted) => _definitions.FirstOrDefault(d => d.Id == id && (includeDeleted || !d.IsDeleted));
            public InstanceDefinition? Find(string name) => _definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

            public int Add(string name, string description, Point3d basePoint, List<GeometryBase> geometry, List<ObjectAttributes> attributes)
            {
                // basePoint is ignored, so members keep their own coordinates, where RhinoCommon
                // moves them so the base point lands at the definition's origin.
                if (name.Length == 0 || Find(name) is not null) return -1;
                var definition = new InstanceDefinition { Index = Count, Name = name, Description = description };
                _definitions.Add(definition);
                SetGeometry(definition, geometry, attributes);
                Raise(InstanceDefinitionTableEventType.Added, definition.Index);
                return definition.Index;
            }

            public void ModifyGeometry(int index, List<GeometryBase> geometry, List<ObjectAttributes> attributes)
            {
                SetGeometry(_definitions[index], geometry, attributes);
                Raise(InstanceDefinitionTableEventType.Modified, index);
            }

            private void SetGeometry(InstanceDefinition definition, List<GeometryBase> geometry, List<ObjectAttributes> attributes) =>
                definition.Objects = geometry.Select((g, i) =>
                {
                    var member = RhinoObject.Of(g);
                    member.Id = Guid.NewGuid();
                    member.Geometry = g.Duplicate();
                    member.Attributes = (i < attributes.Count ? attributes[i] : new()).Duplicate();
                    member.IsInstanceDefinitionGeometry = true;
                    member.Document = doc;
                    return member;
                }).ToList();

            public bool Modify(int index, string name, string description, bool quiet)
            {
                if (FindIndex(index) is not { IsDeleted: false } definition || Find(name) is { } other && other != definition) return false;
                definition.Name = name;
                definition.Description = description;
                Raise(InstanceDefinitionTableEventType.Modified, index);
                return true;
            }

            /// <summary>
            /// deleteReferences is ignored: any live reference always blocks deletion, where
            /// RhinoCommon deletes the references first when it is true.
            /// </summary>
            public bool Delete(int index, bool deleteReferences, bool quiet)
            {
                if (FindIndex(index) is not { IsDeleted: false } definition) return false;
                if (doc.Objects.GetObjectList(new() { ViewportFilter = null }).Any(o => o.Geometry is InstanceReferenceGeometry r && r.ParentIdefId == definition.Id))
                    return false;
                definition.IsDeleted = true;
                Raise(InstanceDefinitionTableEventType.Deleted, index);
                return true;
            }

            private void Raise(InstanceDefinitionTableEventType type, int index)
            {
                doc.Modified = true;
                InstanceDefinitionTableEvent?.Invoke(this, new(doc, type, index));
            }

            public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class ComponentTable<T>(RhinoDoc doc) : IEnumerable<T> where T : ModelComponent
        {
            private protected readonly List<T> Items = [];
            public T? FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
            public T? FindName(string name) => Items.FirstOrDefault(s => !s.IsDeleted && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            public int Find(string name) => FindName(name)?.Index ?? -1;
            public T? Find(Guid id, bool includeDeleted) => Items.FirstOrDefault(s => s.Id == id && (includeDeleted || !s.IsDeleted));
            private protected int CurrentAt = -1;

            public int Add(T item)
            {
                if (item.Name.Length == 0 || FindName(item.Name) is not null || Items.Any(s => s.Id == item.Id)) return -1;
                var added = (T)item.Copy();
                added.Index = Items.Count;
                Items.Add(added);
                doc.Modified = true;
                return added.Index;
            }

            public void Modify(T item, int index, bool quiet)
            {
                if (FindIndex(index) is not { } existing) return;
                var copy = (T)item.Copy();
                copy.Id = existing.Id;
                copy.Index = index;
                Items[index] = copy;
                doc.Modified = true;
            }

            public bool Delete(int index, bool quiet)
            {
                if (index == CurrentAt || FindIndex(index) is not { IsDeleted: false } item) return false;
                item.IsDeleted = true;
                doc.Modified = true;
                return true;
            }

            public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class DimStyleTable(RhinoDoc doc) : ComponentTable<DimensionStyle>(doc)
        {
            public DimensionStyle Current => Items[CurrentAt];
            public int CurrentIndex => CurrentAt;
            /// <summary>
            /// The reference flag is ignored; RhinoCommon marks such a style as coming from a
            /// reference file, so it isn't saved with the model.
            /// </summary>
            public int Add(DimensionStyle style, bool reference) => Add(style);
            public void Modify(DimensionStyle style, Guid id, bool quiet) { if (Find(id, true) is { } existing) Modify(style, existing.Index, quiet); }

            public bool SetCurrent(int index, bool quiet)
            {
                if (FindIndex(index) is not { IsDeleted: false }) return false;
                CurrentAt = index;
                return true;
            }
        }

        public class LinetypeTable(RhinoDoc doc) : ComponentTable<Linetype>(doc)
        {
            public int CurrentLinetypeIndex => -1;
        }

        public class HatchPatternTable(RhinoDoc doc) : ComponentTable<HatchPattern>(doc);

        public class StringTable(RhinoDoc doc)
        {
            private readonly List<KeyValuePair<string, string>> _strings = [];
            public int Count => _strings.Count;
            public string GetKey(int index) => _strings[index].Key;
            public string? GetValue(int index) => _strings[index].Value;

            public void SetString(string key, string value)
            {
                var index = _strings.FindIndex(p => p.Key == key);
                if (index >= 0) _strings[index] = new(key, value);
                else _strings.Add(new(key, value));
                Changed();
            }

            public void Delete(string key)
            {
                if (_strings.RemoveAll(p => p.Key == key) > 0) Changed();
            }

            private void Changed()
            {
                doc.Modified = true;
                UserStringChanged?.Invoke(this, new(doc));
            }
        }
    }
}
