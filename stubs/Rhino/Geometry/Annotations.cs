// Stand-in for RhinoCommon (Rhino 7 SDK): text entities and block instance references. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;

        public override bool Transform(Transform xform)
        {
            var plane = Plane;
            plane.Transform(xform);
            Plane = plane;
            return true;
        }

        internal override IEnumerable<Point3d> Points() => new[] { Plane.Origin };
    }

    public class TextEntity : AnnotationBase
    {
        internal string PlainText;
        internal double TextHeight;
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        // The referenced definition's geometry is not looked up: the box is empty.
        internal override IEnumerable<Point3d> Points() => new Point3d[0];
    }
}
