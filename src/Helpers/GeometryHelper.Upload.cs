using System.Collections.Generic;
using System.Linq;
using Finch.Api;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Windows in the local coordinates of a plan template placed at location, its x axis along direction.
        /// </summary>
        public static List<Window> TransformWindowsToLocalCoords(List<Window> windows, double[] location, double[] direction)
        {
            Transform toLocal = ToLocal(location, direction);
            return windows.Select(w => new Window
            {
                DefinitionId = w.DefinitionId,
                Location = ToFinchGeometry(Moved(RhinoHelper.ConvertFinchPointToRhinoPoint(w.Location), toLocal)),
                Direction = ToFinchGeometry(Moved(RhinoHelper.ConvertFinchVectorToRhinoVector(w.Direction), toLocal)),
                Scale = w.Scale,
                SillHeight = w.SillHeight,
                Height = w.Height
            }).ToList();
        }

        public static List<PlanBalcony> TransformBalconiesToLocalCoords(List<PlanBalcony> balconies, double[] location, double[] direction)
        {
            Transform toLocal = ToLocal(location, direction);
            return balconies.Select(b => new PlanBalcony
            {
                Id = b.Id,
                Polygon = new FinchGeometry.Polygon(b.Polygon.Polylines.Select(ring => new FinchGeometry.Polyline
                {
                    points = ring.points.Select(p => ToFinchGeometry(Moved(RhinoHelper.ConvertFinchPointToRhinoPoint(p), toLocal))).ToArray()
                }).ToArray()),
                SpaceTypeId = b.SpaceTypeId,
                ProgramId = b.ProgramId
            }).ToList();
        }

        // Turns direction onto the x axis about location, then moves location to the origin; no placement is the identity.
        private static Transform ToLocal(double[] location, double[] direction)
        {
            Point3d origin = location == null ? Point3d.Origin : RhinoHelper.ConvertFinchPointToRhinoPoint(location);
            Vector3d xAxis = direction == null ? Vector3d.XAxis : RhinoHelper.ConvertFinchVectorToRhinoVector(direction);
            return Transform.Translation(Point3d.Origin - origin) * Transform.Rotation(xAxis, Vector3d.XAxis, origin);
        }

        private static Point3d Moved(Point3d point, Transform xform)
        {
            point.Transform(xform);
            return point;
        }

        private static Vector3d Moved(Vector3d vector, Transform xform)
        {
            vector.Transform(xform);
            return vector;
        }
    }
}
