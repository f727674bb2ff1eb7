// Stand-in for RhinoCommon (Rhino 7 SDK): document objects, attributes, layers, block definitions. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// The flag values differ from RhinoCommon's, where InstanceReference is 4096, so only the
    /// names carry over and a raw number means something else here.
    /// </summary>
    [Flags]
    public enum ObjectType
    {
        None = 0,
        AnnotationText = 1,
        InstanceReference = 2
    }

    /// <summary>
    /// Only Center exists here, and it is numbered 0. RhinoCommon's enum also has Left, Right and
    /// Auto.
    /// </summary>
    public enum TextHorizontalAlignment
    {
        Center
    }

    /// <summary>
    /// Only Bottom exists here, and it is numbered 0. RhinoCommon's enum also has Top, Middle and
    /// other vertical placements.
    /// </summary>
    public enum TextVerticalAlignment
    {
        Bottom
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        internal virtual ObjectType ObjectType => ObjectType.None;
    }

    public class TextObject : RhinoObject
    {
        internal TextObject(TextEntity text, ObjectAttributes attributes)
            : base(text, attributes)
        {
        }

        public string DisplayText => (Geometry as TextEntity)?.PlainText;
        internal override ObjectType ObjectType => ObjectType.AnnotationText;
    }

    // Its geometry is an InstanceReferenceGeometry carrying the instance transform.
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceDefinition definition, InstanceReferenceGeometry reference, ObjectAttributes attributes)
            : base(reference, attributes)
        {
            InstanceDefinition = definition;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
        internal override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class InstanceDefinition
    {
        private readonly InstanceDefinitionTable table;
        private readonly List<GeometryBase> geometry;
        private readonly List<ObjectAttributes> attributes;

        internal InstanceDefinition(InstanceDefinitionTable table, string name, List<GeometryBase> geometry, List<ObjectAttributes> attributes)
        {
            this.table = table;
            Name = name;
            this.geometry = geometry;
            this.attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }

        // Fresh objects on every call (callers transform the geometry in place). A nested
        // InstanceReferenceGeometry comes back as an InstanceObject of the referenced definition.
        public RhinoObject[] GetObjects()
        {
            return geometry.Select((g, i) =>
            {
                var copy = g.Duplicate();
                var a = i < attributes.Count ? attributes[i] : null;
                if (copy is InstanceReferenceGeometry reference)
                {
                    return new InstanceObject(table.Find(reference.ParentIdefId), reference, a);
                }
                return copy is TextEntity text ? new TextObject(text, a) : new RhinoObject(copy, a);
            }).ToArray();
        }
    }

    public class Layer
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public Guid ParentLayerId { get; set; }

        // "Parent::Child", set when the layer is added to a document.
        public string FullPath { get; internal set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject theObject)
        {
            TheObject = theObject;
        }

        public RhinoObject TheObject { get; }
    }

    // Nothing sets the anchor here: it stays at the world origin, north along y.
    public class EarthAnchorPoint
    {
        public Plane GetEarthAnchorPlane(out Vector3d anchorNorth)
        {
            anchorNorth = Vector3d.YAxis;
            return Plane.WorldXY;
        }
    }
}
