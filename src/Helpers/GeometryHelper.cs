/*
 * Converts Rhino geometry into Finch's API geometry types. Points and vectors become three-number
 * arrays, and polylines and straight-segment curves become Finch polylines. Meshes keep their
 * vertices and their triangle or quad faces, while breps are meshed and the pieces joined into one
 * mesh. The GeometryBase overload dispatches on runtime type, and ToFinchGeometries wraps it in a
 * list that is empty for null input or for a curve that isn't a polyline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    /// <summary>
    /// Converts Rhino geometry to Finch geometry.
    /// </summary>
    public static partial class GeometryHelper
    {
        /// <summary>
        /// A brep goes up as a Finch mesh of its faces; null when it can't be meshed.
        /// </summary>
        public static FinchGeometry.GeometryBase ToFinchGeometry(Brep brep)
        {
            Mesh[] meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            if (meshes == null || meshes.Length == 0)
            {
                return null;
            }
            var joined = new Mesh();
            foreach (Mesh mesh in meshes)
            {
                // Each mesh's faces index its own vertices, so they are offset by the vertices
                // already appended; after a 4-vertex mesh, face 0,1,2,3 of the next becomes
                // 4,5,6,7.
                int start = joined.Vertices.Count;
                joined.Vertices.AddVertices(mesh.Vertices);
                foreach (MeshFace face in mesh.Faces)
                {
                    joined.Faces.AddFace(start + face.A, start + face.B, start + face.C, start + face.D);
                }
            }
            return ToFinchGeometry(joined);
        }

        public static FinchGeometry.Mesh ToFinchGeometry(Mesh mesh)
        {
            // A Rhino triangle repeats C as D, so IsQuad decides whether three or four indices go
            // up.
            return new FinchGeometry.Mesh
            {
                vertices = mesh.Vertices.ToPoint3dArray().Select(ToFinchGeometry).ToArray(),
                faces = mesh.Faces.Select(f => f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }).ToArray()
            };
        }

        public static FinchGeometry.GeometryBase ToFinchGeometry(Polyline polyline)
        {
            return new FinchGeometry.Polyline { points = polyline.Select(ToFinchGeometry).ToArray() };
        }

        /// <summary>
        /// A Finch polyline for a curve made of straight segments, null for any other curve.
        /// </summary>
        public static FinchGeometry.GeometryBase ToFinchGeometry(Curve curve)
        {
            return curve.TryGetPolyline(out Polyline polyline) ? ToFinchGeometry(polyline) : null;
        }

        public static FinchGeometry.GeometryBase ToFinchGeometry(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Brep brep:
                    return ToFinchGeometry(brep);
                case Mesh mesh:
                    return ToFinchGeometry(mesh);
                case Curve curve:
                    return ToFinchGeometry(curve);
                default:
                    // Any other type throws, and so does a null geometry; in that case the message
                    // ends with an empty type name.
                    throw new NotSupportedException("No Finch geometry for " + geometry?.GetType().Name);
            }
        }

        public static double[] ToFinchGeometry(Point3d point)
        {
            return new[] { point.X, point.Y, point.Z };
        }

        public static double[] ToFinchGeometry(Vector3d vector)
        {
            return new[] { vector.X, vector.Y, vector.Z };
        }

        public static List<FinchGeometry.GeometryBase> ToFinchGeometries(GeometryBase geometry)
        {
            var result = new List<FinchGeometry.GeometryBase>();
            FinchGeometry.GeometryBase converted = geometry == null ? null : ToFinchGeometry(geometry);
            if (converted != null)
            {
                result.Add(converted);
            }
            return result;
        }

        public static string ToFinchColor(Color color)
        {
            // Each channel is written as two uppercase hex digits and alpha is dropped, so RGB
            // 190,200,210 gives #BEC8D2.
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }
    }
}
