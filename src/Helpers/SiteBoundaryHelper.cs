using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    /// <summary>
    /// Closed curves as a Finch MultiPolygon: a curve inside another becomes a hole of it, the others separate polygons.
    /// </summary>
    public static class SiteBoundaryHelper
    {
        /// <summary>
        /// Polyline curves whose ends meet within tolerance are closed; the others are counted in skipped. The polygons
        /// keep the order of the curves, nothing is merged.
        /// </summary>
        public static FinchGeometry.MultiPolygon ToMultiPolygon(List<Curve> curves, double tolerance, out int skipped)
        {
            var rings = new List<Polyline>();
            skipped = 0;
            foreach (Curve curve in curves)
            {
                if (curve.TryGetPolyline(out Polyline polyline) && polyline.Count >= 4 && (polyline[0] - polyline[polyline.Count - 1]).Length <= tolerance)
                {
                    polyline[polyline.Count - 1] = polyline[0];
                    rings.Add(polyline);
                }
                else
                {
                    skipped++;
                }
            }

            // A ring inside an odd number of rings is a hole of the innermost of them; an island in a hole is a polygon again.
            int[] depth = rings.Select(ring => rings.Count(other => other != ring && Inside(ring[0], other))).ToArray();
            var polygons = new List<List<Polyline>>();
            var polygonOfRing = new Dictionary<int, List<Polyline>>();
            for (int i = 0; i < rings.Count; i++)
            {
                if (depth[i] % 2 == 0)
                {
                    polygonOfRing[i] = new List<Polyline> { rings[i] };
                    polygons.Add(polygonOfRing[i]);
                }
            }
            for (int i = 0; i < rings.Count; i++)
            {
                if (depth[i] % 2 == 1)
                {
                    int outer = Enumerable.Range(0, rings.Count).First(j => depth[j] == depth[i] - 1 && Inside(rings[i][0], rings[j]));
                    polygonOfRing[outer].Add(rings[i]);
                }
            }

            return new FinchGeometry.MultiPolygon
            {
                Polygons = polygons.Select(polygon => new FinchGeometry.Polygon(polygon.Select(ring => (FinchGeometry.Polyline)GeometryHelper.ToFinchGeometry(ring)).ToArray())).ToArray()
            };
        }

        // Whether the point lies inside the closed ring, seen from above (even-odd rule).
        private static bool Inside(Point3d point, Polyline ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 2; i < ring.Count - 1; j = i++)
            {
                if ((ring[i].Y > point.Y) != (ring[j].Y > point.Y) &&
                    point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
