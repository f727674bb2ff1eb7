using Rhino.Geometry;

namespace Finch
{
    public static partial class RhinoHelper
    {
        /// <summary>
        /// A Finch point (x, y and an optional z) as a Rhino point.
        /// </summary>
        public static Point3d ConvertFinchPointToRhinoPoint(double[] point)
        {
            return ToPoint(point, false);
        }

        /// <summary>
        /// A Finch direction (x, y and an optional z) as a Rhino vector.
        /// </summary>
        public static Vector3d ConvertFinchVectorToRhinoVector(double[] vector)
        {
            return new Vector3d(vector[0], vector[1], vector.Length < 3 ? 0 : vector[2]);
        }
    }
}
