// Stand-in for RhinoCommon (Rhino 7 SDK): polylines, a list of points. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public class Polyline : List<Point3d>
    {
        public Polyline()
        {
        }

        public Polyline(IEnumerable<Point3d> points)
            : base(points)
        {
        }

        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

        public Line[] GetSegments()
        {
            var segments = new Line[Math.Max(Count - 1, 0)];
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = new Line(this[i], this[i + 1]);
            }
            return segments;
        }

        public void Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++)
            {
                var p = this[i];
                p.Transform(xform);
                this[i] = p;
            }
        }

        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }
}
