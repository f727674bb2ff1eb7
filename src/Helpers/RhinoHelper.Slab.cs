/*
 * Builds a closed slab mesh from a Finch polygon. The polygon's planar surface is meshed as the
 * top cap. A copy of that cap, moved down by the thickness and turned over, is the bottom. Each
 * ring then gets a band of quads as its side wall.
 */
using System.Linq;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    public static partial class RhinoHelper
    {
        /// <summary>
        /// A closed slab mesh: its top face is the polygon with its holes cut, its bottom lies thickness lower. Null
        /// when the polygon gives no planar surface.
        /// </summary>
        public static Mesh PolygonToSlab(FinchGeometry.Polygon polygon, double thickness)
        {
            Brep top = polygon?.Polylines == null ? null : PolygonToPlanarBrepWithHoles(polygon);
            Mesh cap = top == null ? null : Mesh.CreateFromBrep(top, MeshingParameters.Default)?.FirstOrDefault();
            // A null polygon, one without rings, a failed surface or a failed meshing all end
            // here.
            if (cap == null)
            {
                return null;
            }
            var down = new Vector3d(0, 0, -thickness);
            Point3d[] points = cap.Vertices.ToPoint3dArray();
            var slab = new Mesh();
            slab.Vertices.AddVertices(points);
            slab.Vertices.AddVertices(points.Select(p => p + down));
            foreach (MeshFace face in cap.Faces)
            {
                slab.Faces.AddFace(face.A, face.B, face.C, face.D);
                // The lowered copy of vertex i is at points.Length + i. Swapping A with B and C
                // with D reverses the winding, so the bottom faces the other way from the top.
                slab.Faces.AddFace(points.Length + face.B, points.Length + face.A, points.Length + face.D, points.Length + face.C);
            }
            foreach (FinchGeometry.Polyline ring in polygon.Polylines)
            {
                var edge = (Polyline)ConvertFinchGeometryToRhinoGeometry(ring);
                int start = slab.Vertices.Count;
                slab.Vertices.AddVertices(edge);
                slab.Vertices.AddVertices(edge.Select(p => p + down));
                // A ring of n points gives n - 1 quads, each joining one point to the next. The
                // wall has its own vertices, not the cap's.
                for (int i = 0; i + 1 < edge.Count; i++)
                {
                    slab.Faces.AddFace(start + i, start + i + 1, start + edge.Count + i + 1, start + edge.Count + i);
                }
            }
            return slab;
        }
    }
}
