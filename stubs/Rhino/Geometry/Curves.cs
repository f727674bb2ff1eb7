// Stand-in for RhinoCommon (Rhino 7 SDK): geometry base class and curves. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        /// <summary>
        /// The accurate flag is ignored here: the box always bounds the stored points. In
        /// RhinoCommon, false can give a looser box.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var p in Points())
            {
                box.Union(new BoundingBox(p, p));
            }
            return box;
        }

        public abstract bool Transform(Transform xform);

        public virtual GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();

        internal abstract IEnumerable<Point3d> Points();
    }

    public abstract class SpaceMorph
    {
    }

    // Every curve is kept as its points, joined by straight segments: nothing here makes a curve of a higher degree.
    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> ControlPoints;

        internal Curve(IEnumerable<Point3d> points)
        {
            ControlPoints = points.ToList();
        }

        public Point3d PointAtStart => ControlPoints[0];
        public Point3d PointAtEnd => ControlPoints[ControlPoints.Count - 1];

        /// <summary>
        /// Here any curve of two or more points counts, NurbsCurve included. In RhinoCommon a NURBS
        /// curve of degree above one is not a polyline.
        /// </summary>
        public bool IsPolyline() => ControlPoints.Count >= 2;

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = IsPolyline() ? new Polyline(ControlPoints) : null;
            return polyline != null;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(ControlPoints);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < ControlPoints.Count; i++)
            {
                var p = ControlPoints[i];
                p.Transform(xform);
                ControlPoints[i] = p;
            }
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var copy = (Curve)MemberwiseClone();
            copy.ControlPoints = new List<Point3d>(ControlPoints);
            return copy;
        }

        internal override IEnumerable<Point3d> Points() => ControlPoints;

        // Joins polyline-like curves end to end (within the document tolerance) into PolylineCurves,
        // closed (last point == first) where a chain comes back to its start. Other curves come back as they are.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            bool Near(Point3d a, Point3d b) => (a - b).Length <= tolerance;
            var result = new List<Curve>();
            var open = new List<List<Point3d>>();
            foreach (var curve in inputCurves)
            {
                if (curve == null)
                {
                    continue;
                }
                if (curve.IsPolyline())
                {
                    open.Add(new List<Point3d>(curve.ControlPoints));
                }
                else
                {
                    result.Add((Curve)curve.Duplicate());
                }
            }
            while (open.Count > 0)
            {
                var chain = open[0];
                open.RemoveAt(0);
                bool grown = true;
                while (grown && !(chain.Count > 2 && Near(chain[0], chain[chain.Count - 1])))
                {
                    grown = false;
                    for (int i = 0; i < open.Count && !grown; i++)
                    {
                        var next = open[i];
                        var start = chain[0];
                        var end = chain[chain.Count - 1];
                        grown = true;
                        if (Near(end, next[next.Count - 1]) && !Near(end, next[0]))
                        {
                            next.Reverse();
                        }
                        if (Near(end, next[0]))
                        {
                            chain.AddRange(next.Skip(1));
                        }
                        else
                        {
                            if (Near(start, next[0]))
                            {
                                next.Reverse();
                            }
                            if (Near(start, next[next.Count - 1]))
                            {
                                chain.InsertRange(0, next.Take(next.Count - 1));
                            }
                            else
                            {
                                grown = false;
                            }
                        }
                        if (grown)
                        {
                            open.RemoveAt(i);
                        }
                    }
                }
                if (chain.Count > 3 && Near(chain[0], chain[chain.Count - 1]))
                {
                    chain[chain.Count - 1] = chain[0];
                }
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to)
            : base(new[] { from, to })
        {
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
            : base(points)
        {
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> controlPoints)
            : base(controlPoints)
        {
        }
    }

    // Not a GeometryBase, as in RhinoCommon. Nothing here makes a Bezier curve: the plug-in only tests for one.
    public abstract class BezierCurve
    {
        public abstract NurbsCurve ToNurbsCurve();
    }
}
