// Stand-in for RhinoCommon (Rhino 7 SDK): planes, lines and bounding boxes. Written from the plug-in's calls; not McNeel's code.
using System;

namespace Rhino.Geometry
{
    public struct Plane
    {
        // Axes are normalised; y is made perpendicular to x, and z = x × y.
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection.Unit();
            var y = (yDirection - x * (yDirection * x)).Unit();
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = Vector3d.CrossProduct(x, y);
        }

        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint)
            : this(origin, xPoint - origin, yPoint - origin)
        {
        }

        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal.Unit();
            var x = z.Perpendicular();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public Point3d Origin { get; set; }
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        // The origin moves as a point, the x and y axes as vectors; the frame is then rebuilt
        // from them, so a mirror flips ZAxis.
        public bool Transform(Transform xform)
        {
            var origin = Origin;
            var x = XAxis;
            var y = YAxis;
            origin.Transform(xform);
            x.Transform(xform);
            y.Transform(xform);
            this = new Plane(origin, x, y);
            return true;
        }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double FromX => From.X;
        public double FromY => From.Y;
        public double FromZ => From.Z;
        public double ToX => To.X;
        public double ToY => To.Y;
        public double ToZ => To.Z;
        public double Length => Direction.Length;
        public Vector3d Direction => To - From;

        public Point3d PointAt(double t)
        {
            double s = 1 - t;
            return new Point3d(s * From.X + t * To.X, s * From.Y + t * To.Y, s * From.Z + t * To.Z);
        }

        // limitToFiniteSegment false: distance to the infinite line through From and To.
        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment)
        {
            var d = Direction;
            double lengthSquared = d * d;
            double t = lengthSquared > 0 ? ((testPoint - From) * d) / lengthSquared : 0;
            if (limitToFiniteSegment)
            {
                t = Math.Max(0, Math.Min(1, t));
            }
            return (testPoint - PointAt(t)).Length;
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        // Min above Max: not valid, and a union with it gives the other box.
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
            {
                return;
            }
            if (!IsValid)
            {
                this = other;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }
}
