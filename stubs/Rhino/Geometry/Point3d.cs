// Stand-in for RhinoCommon (Rhino 7 SDK): points and vectors. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        // Full affine transform (with the projective divide when the last row is not 0,0,0,1).
        public void Transform(Transform xform)
        {
            double x = xform[0, 0] * X + xform[0, 1] * Y + xform[0, 2] * Z + xform[0, 3];
            double y = xform[1, 0] * X + xform[1, 1] * Y + xform[1, 2] * Z + xform[1, 3];
            double z = xform[2, 0] * X + xform[2, 1] * Y + xform[2, 2] * Z + xform[2, 3];
            double w = xform[3, 0] * X + xform[3, 1] * Y + xform[3, 2] * Z + xform[3, 3];
            if (w != 0 && w != 1)
            {
                x /= w;
                y /= w;
                z /= w;
            }
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        // Lexicographic: X, then Y, then Z.
        public static bool operator <(Point3d a, Point3d b) => a.X < b.X || (a.X == b.X && (a.Y < b.Y || (a.Y == b.Y && a.Z < b.Z)));
        public static bool operator >(Point3d a, Point3d b) => b < a;

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => Hash(X, Y, Z);
        public override string ToString() => Text(X, Y, Z);

        // Adding 0.0 turns -0.0 into 0.0, so equal coordinates hash alike.
        internal static int Hash(double x, double y, double z) => ((x + 0.0).GetHashCode() * 397 ^ (y + 0.0).GetHashCode()) * 397 ^ (z + 0.0).GetHashCode();
        internal static string Text(double x, double y, double z) => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", x, y, z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        /// <summary>
        /// Internal here. In RhinoCommon, Vector3d.YAxis is public.
        /// </summary>
        internal static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        // Linear part only: a vector does not pick up the translation.
        public void Transform(Transform xform)
        {
            double x = xform[0, 0] * X + xform[0, 1] * Y + xform[0, 2] * Z;
            double y = xform[1, 0] * X + xform[1, 1] * Y + xform[1, 2] * Z;
            double z = xform[2, 0] * X + xform[2, 1] * Y + xform[2, 2] * Z;
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => Point3d.Hash(X, Y, Z);
        public override string ToString() => Point3d.Text(X, Y, Z);

        internal Vector3d Unit()
        {
            double length = Length;
            return length > 0 ? this / length : this;
        }

        // Some unit vector perpendicular to this one; for a vector in the XY plane it stays in that plane.
        internal Vector3d Perpendicular()
        {
            var v = Math.Abs(Z) < Math.Max(Math.Abs(X), Math.Abs(Y)) ? new Vector3d(-Y, X, 0) : new Vector3d(Z, 0, -X);
            return v.Unit();
        }
    }
}
