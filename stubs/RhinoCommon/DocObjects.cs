// Stand-in for Rhino 8's RhinoCommon, written from the plug-in's calls: document objects,
// layers, attributes with user strings, dimension styles and hatch patterns.
using System.Drawing;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
    public enum ObjectType { None = 0, Point = 1, Curve = 4, Brep = 16, Mesh = 32, Annotation = 512, Hatch = 65536, AnyObject = -1 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
    public enum TextOrientation { InPlane = 0, InView = 1 }

    public abstract class ModelComponent : CommonObject
    {
        public Guid Id { get; set; }
        public int Index { get; internal set; } = -1;
        public string Name { get; set; }
    }

    public class Layer : ModelComponent
    {
        internal RhinoDoc Document;

        public Color Color { get; set; } = Color.Black;
        public Guid ParentLayerId { get; set; }
        public bool IsDeleted { get; internal set; }
        /// <summary>
        /// In this stub the sort index is always the layer's table index, whereas in Rhino it
        /// follows the layer panel's sorted order and can differ from Index once layers are
        /// reordered.
        /// </summary>
        public int SortIndex => Index;

        /// <summary>Names of the parent layers and this one, joined by "::".</summary>
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Document?.Layers.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }

        internal Layer Copy() => new()
        {
            Id = Id, Index = Index, Name = Name, Color = Color, ParentLayerId = ParentLayerId, IsDeleted = IsDeleted, Document = Document,
        };

        internal void CopyFrom(Layer other)
        {
            Name = other.Name;
            Color = other.Color;
            ParentLayerId = other.ParentLayerId;
        }

        public static bool operator ==(Layer a, Layer b) => ReferenceEquals(a, b) || (a is not null && b is not null && a.Id == b.Id);
        public static bool operator !=(Layer a, Layer b) => !(a == b);
        public override bool Equals(object obj) => obj is Layer l && this == l;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public class ObjectAttributes
    {
        private Dictionary<string, string> _userStrings = new();

        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public double PlotWeight { get; set; }
        public int DisplayOrder { get; set; }
        public string GetUserString(string key)
        {
            lock (_userStrings) return _userStrings.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>Sets a user string; a null value removes it.</summary>
        public bool SetUserString(string key, string value)
        {
            lock (_userStrings)
            {
                if (value == null) _userStrings.Remove(key);
                else _userStrings[key] = value;
            }
            return true;
        }

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            lock (_userStrings) copy._userStrings = new Dictionary<string, string>(_userStrings);
            return copy;
        }
    }

    public class RhinoObject : ModelComponent
    {
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
        }

        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; set; }
        public bool IsDeleted { get; internal set; }

        /// <summary>
        /// In this stub, points, breps, meshes and any other geometry report None, whereas Rhino
        /// reports each object's own type, such as Point, Brep or Mesh.
        /// </summary>
        public ObjectType ObjectType => Geometry switch
        {
            Curve => ObjectType.Curve,
            Hatch => ObjectType.Hatch,
            AnnotationBase => ObjectType.Annotation,
            _ => ObjectType.None,
        };

        /// <summary>Keeps changes made to <see cref="Attributes"/> (they are live here).</summary>
        public bool CommitChanges() => !IsDeleted;
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(RhinoDoc doc, Guid id, Curve curve, ObjectAttributes attributes) : base(doc, id, curve, attributes) { }
        public Curve CurveGeometry => (Curve)Geometry;
    }

    public class Font
    {
        /// <summary>
        /// The family name is dropped, so this stub's font holds nothing, unlike Rhino's Font,
        /// which keeps its family and face.
        /// </summary>
        public Font(string familyName) { }
        /// <summary>
        /// Bold and italic are ignored here, so every request gives the same empty font, whereas
        /// Rhino looks up the matching face of the named quartet.
        /// </summary>
        public static Font FromQuartetProperties(string quartetName, bool bold, bool italic) => new(quartetName);
    }

    public class DimensionStyle : ModelComponent
    {
        public enum MaskType { BackgroundColor = 0, MaskColor = 1 }

        public double TextHeight { get; set; } = 1.0;
        public double DimensionScale { get; set; } = 1.0;
        public bool DrawForward { get; set; }
        public Font Font { get; set; }
        public MaskType MaskColorSource { get; set; }
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public TextOrientation TextOrientation { get; set; }

        internal DimensionStyle Copy() => (DimensionStyle)MemberwiseClone();
    }

    public class HatchPattern : ModelComponent
    {
        public bool IsDeleted { get; internal set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes;
        }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }
}
