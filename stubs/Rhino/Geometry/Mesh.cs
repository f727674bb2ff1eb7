// Stand-in for RhinoCommon (Rhino 7 SDK): meshes, kept as vertices and triangle/quad faces. Written from the plug-in's calls; not McNeel's code.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    // A triangle repeats its third index as the fourth (C == D).
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c)
            : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : List<Point3d>
    {
        public void AddVertices(IEnumerable<Point3d> vertices) => AddRange(vertices);

        public Point3d[] ToPoint3dArray() => ToArray();
    }

    public class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));

        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));

        public int AddFace(MeshFace face)
        {
            Add(face);
            return Count - 1;
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; private set; } = new MeshVertexList();
        public MeshFaceList Faces { get; private set; } = new MeshFaceList();

        // Each planar face of the brep becomes triangles (ear clipping of its outer loop; holes are bridged into it).
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // Here meshingParameters is ignored, and every face goes into the one returned mesh.
            // RhinoCommon returns one mesh per brep face.
            var mesh = new Mesh();
            foreach (var face in brep.Faces)
            {
                var ring = Brep.Bridge(face);
                int start = mesh.Vertices.Count;
                mesh.Vertices.AddVertices(ring);
                foreach (var (a, b, c) in Brep.Triangulate(ring))
                {
                    mesh.Faces.AddFace(start + a, start + b, start + c);
                }
            }
            return new[] { mesh };
        }

        // Normals and welding are not modelled.
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = Vertices[i];
                p.Transform(xform);
                Vertices[i] = p;
            }
            return true;
        }

        public override GeometryBase Duplicate()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.Vertices = new MeshVertexList();
            copy.Vertices.AddRange(Vertices);
            copy.Faces = new MeshFaceList();
            copy.Faces.AddRange(Faces);
            return copy;
        }

        internal override IEnumerable<Point3d> Points() => Vertices;
    }
}
