using System;
using System.Collections.Generic;
using System.Linq;
using Finch.Api;
using Rhino;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    /// <summary>
    /// The plug-in's settings, and the conversion of Finch geometry to Rhino geometry.
    /// </summary>
    public static partial class RhinoHelper
    {
        /// <summary>
        /// The Finch server the plug-in talks to, from FINCH_API_URL; unset means nobody is logged in.
        /// </summary>
        public static PluginConfig PluginConfig => new PluginConfig { ApiUrl = Environment.GetEnvironmentVariable("FINCH_API_URL") };

        /// <summary>
        /// A polyline gives a Rhino polyline, a polygon or multipolygon a list of its rings (outer ring first),
        /// a mesh a Rhino mesh, a group a list of its items' conversions. Flatten puts every point on z = 0.
        /// </summary>
        public static object ConvertFinchGeometryToRhinoGeometry(FinchGeometry.GeometryBase geometry, bool flatten = false)
        {
            switch (geometry)
            {
                case FinchGeometry.Polyline polyline:
                    return new Polyline(polyline.points.Select(p => ToPoint(p, flatten)));
                case FinchGeometry.Polygon polygon:
                    return polygon.Polylines.Select(ring => ConvertFinchGeometryToRhinoGeometry(ring, flatten)).ToList();
                case FinchGeometry.MultiPolygon multiPolygon:
                    return ConvertFinchGeometryToRhinoGeometries(multiPolygon.Polygons, flatten);
                case FinchGeometry.Mesh finchMesh:
                    var mesh = new Mesh();
                    mesh.Vertices.AddVertices(finchMesh.vertices.Select(v => ToPoint(v, flatten)));
                    foreach (int[] face in finchMesh.faces)
                    {
                        if (face.Length == 4)
                        {
                            mesh.Faces.AddFace(face[0], face[1], face[2], face[3]);
                        }
                        else
                        {
                            mesh.Faces.AddFace(face[0], face[1], face[2]);
                        }
                    }
                    return mesh;
                case FinchGeometry.GeometryGroup group:
                    return ConvertFinchGeometryToRhinoGeometries(group.items, flatten);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The conversions of all items as one flat list.
        /// </summary>
        public static List<object> ConvertFinchGeometryToRhinoGeometries(IEnumerable<FinchGeometry.GeometryBase> geometries, bool flatten = false)
        {
            var result = new List<object>();
            foreach (var geometry in geometries)
            {
                object converted = ConvertFinchGeometryToRhinoGeometry(geometry, flatten);
                if (converted is List<object> list)
                {
                    result.AddRange(list);
                }
                else if (converted != null)
                {
                    result.Add(converted);
                }
            }
            return result;
        }

        /// <summary>
        /// A planar surface bounded by the polygon's first ring, with the other rings as holes; null when that fails.
        /// </summary>
        public static Brep PolygonToPlanarBrepWithHoles(FinchGeometry.Polygon polygon)
        {
            var rings = polygon.Polylines.Select(ring => (Curve)((Polyline)ConvertFinchGeometryToRhinoGeometry(ring)).ToPolylineCurve());
            Brep[] breps = Brep.CreatePlanarBreps(rings, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
            return breps?.FirstOrDefault();
        }

        private static Point3d ToPoint(double[] p, bool flatten)
        {
            return new Point3d(p[0], p[1], flatten || p.Length < 3 ? 0 : p[2]);
        }
    }
}
