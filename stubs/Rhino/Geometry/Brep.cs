// Stand-in for RhinoCommon (Rhino 7 SDK): planar breps, kept as their faces' loops. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum BrepLoopType
    {
        Outer,
        Inner
    }

    public class BrepLoop
    {
        private readonly Polyline polyline;

        internal BrepLoop(Polyline polyline, BrepLoopType loopType)
        {
            this.polyline = polyline;
            LoopType = loopType;
        }

        public BrepLoopType LoopType { get; }

        public Curve To3dCurve() => new PolylineCurve(polyline);
    }

    public class Brep : GeometryBase
    {
        // One entry per planar face: its loops as closed polylines, the outer loop first, then the holes.
        internal List<List<Polyline>> Faces = new List<List<Polyline>>();

        public IReadOnlyList<BrepLoop> Loops =>
            Faces.SelectMany(f => f.Select((loop, i) => new BrepLoop(new Polyline(loop), i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner))).ToList();

        // Closed planar loops become faces: a loop inside another (seen from above) is a hole of the innermost loop around it.
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            // Here, any input that is not a polyline of at least three points fails the whole
            // call, and planarity is never checked. RhinoCommon accepts any closed planar curve
            // and rejects curves that are not planar.
            var loops = new List<Polyline>();
            foreach (var curve in inputLoops)
            {
                if (!curve.TryGetPolyline(out Polyline loop) || loop.Count < 3)
                {
                    return null;
                }
                if ((loop[0] - loop[loop.Count - 1]).Length > tolerance)
                {
                    return null;
                }
                loops.Add(loop);
            }
            int Depth(Polyline loop) => loops.Count(other => other != loop && Inside(loop[0], other));
            var breps = new List<Brep>();
            foreach (var outer in loops.Where(l => Depth(l) % 2 == 0))
            {
                var face = new List<Polyline> { outer };
                face.AddRange(loops.Where(l => Depth(l) == Depth(outer) + 1 && Inside(l[0], outer)));
                breps.Add(new Brep { Faces = { face } });
            }
            return breps.ToArray();
        }

        // A closed box of six rectangular faces, each loop counter-clockwise seen from outside.
        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d a = box.Min, b = box.Max;
            Point3d P(double x, double y, double z) => new Point3d(x, y, z);
            var corners = new[]
            {
                new[] { P(a.X, a.Y, a.Z), P(a.X, b.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, a.Y, a.Z) },
                new[] { P(a.X, a.Y, b.Z), P(b.X, a.Y, b.Z), P(b.X, b.Y, b.Z), P(a.X, b.Y, b.Z) },
                new[] { P(a.X, a.Y, a.Z), P(b.X, a.Y, a.Z), P(b.X, a.Y, b.Z), P(a.X, a.Y, b.Z) },
                new[] { P(b.X, a.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, b.Y, b.Z), P(b.X, a.Y, b.Z) },
                new[] { P(b.X, b.Y, a.Z), P(a.X, b.Y, a.Z), P(a.X, b.Y, b.Z), P(b.X, b.Y, b.Z) },
                new[] { P(a.X, b.Y, a.Z), P(a.X, a.Y, a.Z), P(a.X, a.Y, b.Z), P(a.X, b.Y, b.Z) }
            };
            var brep = new Brep();
            foreach (var face in corners)
            {
                brep.Faces.Add(new List<Polyline> { new Polyline(face.Concat(new[] { face[0] })) });
            }
            return brep;
        }

        private static bool Inside(Point3d p, Polyline loop)
        {
            bool inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                if ((loop[i].Y > p.Y) != (loop[j].Y > p.Y) &&
                    p.X < (loop[j].X - loop[i].X) * (p.Y - loop[i].Y) / (loop[j].Y - loop[i].Y) + loop[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        // The outer loop of a face with each hole joined to it by a cut to the nearest outer vertex, as one open ring.
        internal static List<Point3d> Bridge(List<Polyline> face)
        {
            var ring = face[0].Take(face[0].Count - 1).ToList();
            var outerNormal = Normal(ring);
            foreach (var hole in face.Skip(1))
            {
                var points = hole.Take(hole.Count - 1).ToList();
                if (Normal(points) * outerNormal > 0)
                {
                    // a hole runs against the outer ring
                    points.Reverse();
                }
                var nearest = (from hi in Enumerable.Range(0, points.Count)
                               from oi in Enumerable.Range(0, ring.Count)
                               orderby (points[hi] - ring[oi]).Length
                               select (hole: hi, outer: oi)).First();
                int h = nearest.hole, o = nearest.outer;
                // from the outer vertex round the hole and back to it
                var cut = points.Skip(h).Concat(points.Take(h + 1)).ToList();
                cut.Add(ring[o]);
                ring.InsertRange(o + 1, cut);
            }
            return ring;
        }

        // The normal of a closed ring (Newell's method), as long as twice its area.
        private static Vector3d Normal(List<Point3d> ring)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                var (p, q) = (ring[i], ring[(i + 1) % ring.Count]);
                nx += (p.Y - q.Y) * (p.Z + q.Z);
                ny += (p.Z - q.Z) * (p.X + q.X);
                nz += (p.X - q.X) * (p.Y + q.Y);
            }
            return new Vector3d(nx, ny, nz);
        }

        // Ear clipping of a ring, in the plane the ring lies in.
        internal static List<(int, int, int)> Triangulate(List<Point3d> ring)
        {
            var normal = Normal(ring);
            Func<Point3d, (double, double)> flat =
                Math.Abs(normal.Z) >= Math.Abs(normal.X) && Math.Abs(normal.Z) >= Math.Abs(normal.Y) ? p => (normal.Z > 0 ? p.X : -p.X, p.Y)
                : Math.Abs(normal.X) >= Math.Abs(normal.Y) ? p => (normal.X > 0 ? p.Y : -p.Y, p.Z)
                : (Func<Point3d, (double, double)>)(p => (normal.Y > 0 ? p.Z : -p.Z, p.X));
            var pts = ring.Select(flat).ToList();
            double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            var left = Enumerable.Range(0, ring.Count).ToList();
            var triangles = new List<(int, int, int)>();
            while (left.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < left.Count && ear < 0; i++)
                {
                    int a = left[(i + left.Count - 1) % left.Count], b = left[i], c = left[(i + 1) % left.Count];
                    if (Cross(pts[a], pts[b], pts[c]) <= 0)
                    {
                        continue;
                    }
                    bool empty = left.All(k => k == a || k == b || k == c || pts[k] == pts[a] || pts[k] == pts[b] || pts[k] == pts[c] ||
                        Cross(pts[a], pts[b], pts[k]) < 0 || Cross(pts[b], pts[c], pts[k]) < 0 || Cross(pts[c], pts[a], pts[k]) < 0);
                    ear = empty ? i : -1;
                }
                ear = Math.Max(ear, 0);
                triangles.Add((left[(ear + left.Count - 1) % left.Count], left[ear], left[(ear + 1) % left.Count]));
                left.RemoveAt(ear);
            }
            if (left.Count == 3)
            {
                triangles.Add((left[0], left[1], left[2]));
            }
            return triangles;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var loop in Faces.SelectMany(f => f))
            {
                loop.Transform(xform);
            }
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var copy = new Brep();
            copy.Faces = Faces.Select(f => f.Select(loop => new Polyline(loop)).ToList()).ToList();
            return copy;
        }

        internal override IEnumerable<Point3d> Points() => Faces.SelectMany(f => f[0]);
    }
}
