// Stand-in for the Grasshopper SDK (Rhino 7): goo for curves, breps, meshes, extrusions, points, planes and geometry groups.
// Transform and DuplicateGeometry return transformed copies. Written from the plug-in's calls; not McNeel's code.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    internal static class Geo
    {
        internal static BoundingBox Box(object value)
        {
            switch (value)
            {
                case GeometryBase g: return g.GetBoundingBox(true);
                case Point3d p: return new BoundingBox(p, p);
                case Plane p: return new BoundingBox(p.Origin, p.Origin);
                case IEnumerable<IGH_GeometricGoo> list:
                    var box = BoundingBox.Empty;
                    foreach (var goo in list.Where(g => g != null))
                    {
                        box.Union(goo.Boundingbox);
                    }
                    return box;
                default: return BoundingBox.Empty;
            }
        }

        // A transformed copy of the value (the value itself is left alone).
        internal static T Moved<T>(T value, Transform xform)
        {
            switch (value)
            {
                case GeometryBase g:
                    var copy = g.Duplicate();
                    copy.Transform(xform);
                    return (T)(object)copy;
                case Point3d p:
                    p.Transform(xform);
                    return (T)(object)p;
                case Plane p:
                    p.Transform(xform);
                    return (T)(object)p;
                case List<IGH_GeometricGoo> list:
                    return (T)(object)list.Select(g => g?.Transform(xform)).ToList();
                default:
                    return value;
            }
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve(Curve curve)
        {
            Value = curve;
        }

        public override string TypeName => "Curve";

        public override string TypeDescription => "A curve";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Curve(Geo.Moved(Value, Rhino.Geometry.Transform.Identity));

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Curve(Geo.Moved(Value, xform));

        /// <summary>
        /// Gives null in this stub; Grasshopper's GH_Curve returns a morphed duplicate of the
        /// curve.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep()
        {
        }

        public GH_Brep(Brep brep)
        {
            Value = brep;
        }

        public override string TypeName => "Brep";

        public override string TypeDescription => "A boundary representation";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Brep(Geo.Moved(Value, Rhino.Geometry.Transform.Identity));

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Brep(Geo.Moved(Value, xform));

        /// <summary>
        /// Gives null in this stub; Grasshopper's GH_Brep returns a morphed duplicate of the brep.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }

    // The stand-in has no Extrusion geometry and makes no extrusion goo: the plug-in only tests for one.
    public abstract class GH_Extrusion : GH_GeometricGoo<Brep>
    {
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh(Mesh mesh)
        {
            Value = mesh;
        }

        public override string TypeName => "Mesh";

        public override string TypeDescription => "A polygon mesh";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Mesh(Geo.Moved(Value, Rhino.Geometry.Transform.Identity));

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Mesh(Geo.Moved(Value, xform));

        /// <summary>
        /// Gives null in this stub; Grasshopper's GH_Mesh returns a morphed duplicate of the mesh.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point(Point3d point)
        {
            Value = point;
        }

        public override string TypeName => "Point";

        public override string TypeDescription => "A 3D point";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(Value);

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Point(Geo.Moved(Value, xform));

        /// <summary>
        /// Gives null in this stub; Grasshopper's GH_Point returns the point moved by the space
        /// morph.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane(Plane plane)
        {
            Value = plane;
        }

        public override string TypeName => "Plane";

        public override string TypeDescription => "A 3D plane";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(Value);

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_Plane(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }

    public class GH_GeometryGroup : GH_GeometricGoo<List<IGH_GeometricGoo>>
    {
        public GH_GeometryGroup()
        {
            Value = new List<IGH_GeometricGoo>();
        }

        public List<IGH_GeometricGoo> Objects => Value;

        public override string TypeName => "Group";

        public override string TypeDescription => "A group of geometry";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => Transform(Rhino.Geometry.Transform.Identity);

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_GeometryGroup { Value = Geo.Moved(Value, xform) };

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;

        public override string ToString() => $"Group ({Value.Count} objects)";
    }

    // Any other Rhino geometry a geometry or generic parameter is given.
    internal sealed class GH_GeometryWrapper : GH_GeometricGoo<GeometryBase>
    {
        public GH_GeometryWrapper(GeometryBase geometry)
        {
            Value = geometry;
        }

        public override string TypeName => Value?.GetType().Name ?? "Geometry";

        public override string TypeDescription => "Rhino geometry";

        public override BoundingBox Boundingbox => Geo.Box(Value);

        public override BoundingBox GetBoundingBox(Transform xform) => Geo.Box(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo DuplicateGeometry() => new GH_GeometryWrapper(Geo.Moved(Value, Rhino.Geometry.Transform.Identity));

        public override IGH_GeometricGoo Transform(Transform xform) => new GH_GeometryWrapper(Geo.Moved(Value, xform));

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
    }
}
