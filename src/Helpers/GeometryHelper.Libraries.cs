using Rhino.Geometry;

namespace Finch
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// The vertices of a curve made of straight segments; null for any other curve.
        /// </summary>
        public static Polyline ToPolyline(this Curve curve)
        {
            return curve.TryGetPolyline(out Polyline polyline) ? polyline : null;
        }

        /// <summary>
        /// A Finch 4x4 matrix (16 numbers, column by column) as a Rhino transform; identity when there is none.
        /// </summary>
        public static Transform FinchToRhinoTransform(double[] matrix)
        {
            if (matrix == null || matrix.Length != 16)
            {
                return Transform.Identity;
            }
            var transform = new Transform();
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    transform[row, column] = matrix[column * 4 + row];
                }
            }
            return transform;
        }
    }
}
