// Stand-in for RhinoCommon (Rhino 7 SDK): 4x4 affine transforms. Written from the plug-in's calls; not McNeel's code.
using System;

namespace Rhino.Geometry
{
    public struct Transform : IEquatable<Transform>
    {
        // Row-major 4x4, acting on column vectors. The array is never changed once a transform holds it
        // (the indexer's setter copies it), so copies of the struct stay independent. null = all zero.
        private double[] m;

        private Transform(double[] values)
        {
            m = values;
        }

        /// <summary>
        /// An index pair such as (0, 5) lands on another cell here (row 1, column 1), where
        /// RhinoCommon throws IndexOutOfRangeException for any row or column outside 0 to 3. While
        /// no array is held, the getter gives 0 for every pair, even a bad one.
        /// </summary>
        public double this[int row, int column]
        {
            get => m == null ? 0 : m[row * 4 + column];
            set
            {
                var values = m == null ? new double[16] : (double[])m.Clone();
                values[row * 4 + column] = value;
                m = values;
            }
        }

        public static Transform Identity => Diagonal(1, 1, 1);

        public static Transform Diagonal(double d0, double d1, double d2) => Affine(d0, 0, 0, 0, d1, 0, 0, 0, d2, 0, 0, 0);

        public static Transform Translation(double dx, double dy, double dz) => Affine(1, 0, 0, 0, 1, 0, 0, 0, 1, dx, dy, dz);

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Scale(Point3d anchor, double factor) => AboutPoint(new[] { factor, 0, 0, 0, factor, 0, 0, 0, factor }, anchor);

        // About the world Z axis through center.
        public static Transform Rotation(double angleRadians, Point3d center) => Rotation(angleRadians, Vector3d.ZAxis, center);

        // Turns startDirection onto endDirection; opposite directions turn half a turn about a perpendicular axis.
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d center)
        {
            var a = startDirection.Unit();
            var b = endDirection.Unit();
            var axis = Vector3d.CrossProduct(a, b);
            double sin = axis.Length;
            double cos = a * b;
            if (sin > RhinoMath.ZeroTolerance)
            {
                return Rotation(Math.Atan2(sin, cos), axis / sin, center);
            }
            return cos > 0 ? Identity : Rotation(Math.PI, a.Perpendicular(), center);
        }

        // Reflects across the plane: p' = p - 2((p - o)·n)n.
        public static Transform Mirror(Plane mirrorPlane)
        {
            var n = mirrorPlane.ZAxis.Unit();
            double[] n3 = { n.X, n.Y, n.Z };
            var linear = new double[9];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    linear[i * 3 + j] = (i == j ? 1 : 0) - 2 * n3[i] * n3[j];
                }
            }
            return AboutPoint(linear, mirrorPlane.Origin);
        }

        // (a * b) applied to a point applies b first, then a.
        public static Transform operator *(Transform a, Transform b)
        {
            var values = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[i, k] * b[k, j];
                    }
                    values[i * 4 + j] = sum;
                }
            }
            return new Transform(values);
        }

        public bool Equals(Transform other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (this[i / 4, i % 4] != other[i / 4, i % 4])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj) => obj is Transform t && Equals(t);

        public override int GetHashCode()
        {
            int hash = 17;
            for (int i = 0; i < 16; i++)
            {
                hash = hash * 31 + (this[i / 4, i % 4] + 0.0).GetHashCode();
            }
            return hash;
        }

        // Gauss-Jordan elimination with partial pivoting; false (and a zero transform) when the matrix is singular.
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    a[i, j] = this[i, j];
                }
                a[i, 4 + i] = 1;
            }
            inverseTransform = new Transform(new double[16]);
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                {
                    pivot = Math.Abs(a[r, c]) > Math.Abs(a[pivot, c]) ? r : pivot;
                }
                if (Math.Abs(a[pivot, c]) < 1e-12)
                {
                    return false;
                }
                for (int j = 0; j < 8; j++)
                {
                    (a[c, j], a[pivot, j]) = (a[pivot, j], a[c, j]);
                }
                double d = a[c, c];
                for (int j = 0; j < 8; j++)
                {
                    a[c, j] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    double f = a[r, c];
                    for (int j = 0; r != c && j < 8; j++)
                    {
                        a[r, j] -= f * a[c, j];
                    }
                }
            }
            var values = new double[16];
            for (int i = 0; i < 16; i++)
            {
                values[i] = a[i / 4, 4 + i % 4];
            }
            inverseTransform = new Transform(values);
            return true;
        }

        // Rodrigues' rotation about a unit axis through center.
        private static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            return AboutPoint(new[]
            {
                c + t * x * x, t * x * y - s * z, t * x * z + s * y,
                t * x * y + s * z, c + t * y * y, t * y * z - s * x,
                t * x * z - s * y, t * y * z + s * x, c + t * z * z
            }, center);
        }

        // The linear 3x3 map (row-major) that keeps the given point fixed.
        private static Transform AboutPoint(double[] r, Point3d p)
        {
            double[] q = { p.X, p.Y, p.Z };
            var d = new double[3];
            for (int i = 0; i < 3; i++)
            {
                d[i] = q[i] - (r[i * 3] * q[0] + r[i * 3 + 1] * q[1] + r[i * 3 + 2] * q[2]);
            }
            return Affine(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8], d[0], d[1], d[2]);
        }

        private static Transform Affine(double m00, double m01, double m02, double m10, double m11, double m12,
            double m20, double m21, double m22, double dx, double dy, double dz)
        {
            return new Transform(new[] { m00, m01, m02, dx, m10, m11, m12, dy, m20, m21, m22, dz, 0, 0, 0, 1 });
        }
    }
}
