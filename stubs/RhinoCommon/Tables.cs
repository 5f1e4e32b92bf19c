// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: the document's
// tables. Each change raises the RhinoDoc event Rhino raises for it; the tables are locked,
// as the plug-in reaches them from worker threads, and events are raised outside the locks.
using System.Collections;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public abstract class CommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
    {
        protected readonly List<T> Items = new();

        /// <summary>Whether an item is listed by enumeration and FindId (deleted ones are not).</summary>
        protected virtual bool Listed(T item) => true;

        public virtual int Count { get { lock (Items) return Items.Count; } }

        public T FindId(Guid id)
        {
            lock (Items) return Items.FirstOrDefault(i => i.Id == id && Listed(i));
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (Items) snapshot = Items.Where(Listed).ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.FileIO;

    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, Layer oldState, Layer newState)
        {
            Document = doc; EventType = type; OldState = oldState; NewState = newState;
        }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public Layer OldState { get; }
        public Layer NewState { get; }
    }

    public class LayerTable : CommonComponentTable<Layer>
    {
        private readonly RhinoDoc _doc;
        private int _current;

        internal LayerTable(RhinoDoc doc)
        {
            _doc = doc;
            Items.Add(new Layer { Id = Guid.NewGuid(), Index = 0, Name = "Default", Document = doc });
        }

        protected override bool Listed(Layer item) => !item.IsDeleted;

        public Layer this[int index] { get { lock (Items) return index >= 0 && index < Items.Count ? Items[index] : null; } }
        public Layer FindIndex(int index) => this[index];
        public int CurrentLayerIndex => _current;

        public Layer FindName(string layerName)
        {
            lock (Items) return Items.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Adds a copy of the layer; -1 when a sibling already has its name.</summary>
        public int Add(Layer layer)
        {
            Layer added;
            lock (Items)
            {
                if (string.IsNullOrEmpty(layer?.Name) || Items.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId
                        && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                    return -1;
                added = new Layer { Id = Guid.NewGuid(), Index = Items.Count, Document = _doc };
                added.CopyFrom(layer);
                Items.Add(added);
            }
            RhinoDoc.Raise(new LayerTableEventArgs(_doc, LayerTableEventType.Added, null, added));
            return added.Index;
        }

        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted || layerIndex == _current) return false;
            var old = layer.Copy();
            layer.IsDeleted = true;
            RhinoDoc.Raise(new LayerTableEventArgs(_doc, LayerTableEventType.Deleted, old, layer));
            return true;
        }

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || newSettings == null) return false;
            var old = layer.Copy();
            if (!ReferenceEquals(layer, newSettings)) layer.CopyFrom(newSettings);
            RhinoDoc.Raise(new LayerTableEventArgs(_doc, LayerTableEventType.Modified, old, layer));
            return true;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted) return false;
            _current = layerIndex;
            RhinoDoc.Raise(new LayerTableEventArgs(_doc, LayerTableEventType.Current, layer, layer));
            return true;
        }
    }

    public class ObjectTable : CommonComponentTable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public Guid AddCurve(Curve curve) => AddCurve(curve, null);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) =>
            curve == null ? Guid.Empty : Add(new CurveObject(_doc, Guid.NewGuid(), curve.DuplicateCurve(), Attributes(attributes)));
        public Guid AddLine(Line line, ObjectAttributes attributes) => AddCurve(new LineCurve(line), attributes);
        /// <summary>
        /// Hatches and texts are stored as plain RhinoObject instances here, not as the HatchObject
        /// and TextObject types Rhino creates, so casts to those types fail.
        /// </summary>
        public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(new RhinoObject(_doc, Guid.NewGuid(), hatch.Duplicate(), Attributes(attributes)));
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(new RhinoObject(_doc, Guid.NewGuid(), text.Duplicate(), Attributes(attributes)));

        private ObjectAttributes Attributes(ObjectAttributes attributes) =>
            attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };

        private Guid Add(RhinoObject obj)
        {
            lock (Items) Items.Add(obj);
            RhinoDoc.Raise(RhinoDoc.ObjectEvent.Add, new RhinoObjectEventArgs(obj));
            return obj.Id;
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);

        public bool Delete(RhinoObject obj, bool quiet)
        {
            // A deleted object is removed from the table outright, where Rhino keeps it for undo;
            // there is no undelete here.
            lock (Items)
                if (obj == null || !Items.Remove(obj)) return false;
            obj.IsDeleted = true;
            RhinoDoc.Raise(RhinoDoc.ObjectEvent.Delete, new RhinoObjectEventArgs(obj));
            return true;
        }

        /// <summary>Replaces a curve object's geometry; the new object keeps its Id and attributes.</summary>
        public bool Replace(Guid objectId, Curve curve)
        {
            RhinoObject old, replacement;
            lock (Items)
            {
                int i = Items.FindIndex(o => o.Id == objectId);
                if (i < 0 || curve == null) return false;
                old = Items[i];
                replacement = new CurveObject(_doc, objectId, curve.DuplicateCurve(), old.Attributes);
                Items[i] = replacement;
            }
            old.IsDeleted = true;
            RhinoDoc.Raise(new RhinoReplaceObjectEventArgs(old, replacement));
            return true;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            var old = obj.Attributes;
            obj.Attributes = newAttributes.Duplicate();
            RhinoDoc.Raise(new RhinoModifyObjectAttributesEventArgs(obj, old, obj.Attributes));
            return true;
        }

        /// <summary>The live objects on the layer.</summary>
        public RhinoObject[] FindByLayer(Layer layer)
        {
            lock (Items) return layer == null ? Array.Empty<RhinoObject>() : Items.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        }

        public RhinoObject[] FindByObjectType(ObjectType filter)
        {
            // Matches the type exactly, where Rhino treats the filter as a set of flags and
            // returns objects of any type in it.
            lock (Items) return Items.Where(o => o.ObjectType == filter).ToArray();
        }
    }

    public class StringTable
    {
        private readonly Dictionary<(string, string), string> _values = new();

        /// <summary>The value, or null when absent.</summary>
        public string GetValue(string section, string entry)
        {
            lock (_values) return _values.TryGetValue((section, entry), out var v) ? v : null;
        }

        /// <summary>Sets the value and returns the previous one.</summary>
        public string SetString(string section, string entry, string value)
        {
            lock (_values)
            {
                _values.TryGetValue((section, entry), out var previous);
                _values[(section, entry)] = value;
                return previous;
            }
        }
    }

    public class DimStyleTable
    {
        /// <summary>
        /// Starts empty, where a Rhino document always holds at least one dimension style, so the
        /// indexer and FindName give null until a style is added.
        /// </summary>
        private readonly List<DimensionStyle> _styles = new();

        public DimensionStyle this[int index] { get { lock (_styles) return index >= 0 && index < _styles.Count ? _styles[index] : null; } }
        public int Count { get { lock (_styles) return _styles.Count; } }

        public DimensionStyle FindName(string name)
        {
            lock (_styles) return _styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a copy of the style; -1 when its name is taken.</summary>
        public int Add(DimensionStyle dimstyle, bool reference)
        {
            // The reference argument is ignored.
            lock (_styles)
            {
                if (dimstyle == null || _styles.Any(s => string.Equals(s.Name, dimstyle.Name, StringComparison.OrdinalIgnoreCase))) return -1;
                var added = dimstyle.Copy();
                added.Id = Guid.NewGuid();
                added.Index = _styles.Count;
                _styles.Add(added);
                return added.Index;
            }
        }

        public bool Modify(DimensionStyle newSettings, int dimstyleIndex, bool quiet)
        {
            lock (_styles)
            {
                if (newSettings == null || dimstyleIndex < 0 || dimstyleIndex >= _styles.Count) return false;
                var copy = newSettings.Copy();
                copy.Id = _styles[dimstyleIndex].Id;
                copy.Index = dimstyleIndex;
                _styles[dimstyleIndex] = copy;
                return true;
            }
        }
    }

    public class HatchPatternTable : CommonComponentTable<HatchPattern>
    {
        internal HatchPatternTable()
        {
            foreach (var name in new[] { "Solid", "Hatch1", "Hatch2", "Hatch3", "Dash", "Grid" })
                Items.Add(new HatchPattern { Id = Guid.NewGuid(), Index = Items.Count, Name = name });
        }

        public HatchPattern this[int index] { get { lock (Items) return index >= 0 && index < Items.Count ? Items[index] : null; } }
    }

    public class GroupTable
    {
        private readonly List<Guid[]> _groups = new();

        /// <summary>Adds a group of the objects; returns its index.</summary>
        public int Add(IEnumerable<Guid> objectIds)
        {
            lock (_groups)
            {
                // Only the ids are stored and they are not checked; the objects' attributes are
                // not given the group, where Rhino adds it to each member.
                _groups.Add(objectIds.ToArray());
                return _groups.Count - 1;
            }
        }
    }

    public class ViewTable
    {
        internal ViewTable() { }
        /// <summary>
        /// Always the same view object and never null, where Rhino's active view can be null when
        /// no view is active.
        /// </summary>
        public RhinoView ActiveView { get; } = new();
        public void Redraw() => ActiveView.Redraw();
    }
}
