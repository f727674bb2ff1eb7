namespace Finch.Api.Geometry
{
    // Finch geometry as the backend stores it; Type tells the kinds apart in JSON.
    public abstract class GeometryBase
    {
        public abstract string Type { get; }
    }

    // points: x,y,z per point.
    public class Polyline : GeometryBase
    {
        public override string Type => "polyline";

        public double[][] points { get; set; }
    }

    // The first ring is the outer boundary, the others are holes.
    public class Polygon : GeometryBase
    {
        public Polygon()
        {
        }

        public Polygon(params Polyline[] rings)
        {
            Polylines = rings;
        }

        public override string Type => "polygon";

        public Polyline[] Polylines { get; set; }
    }

    public class MultiPolygon : GeometryBase
    {
        public override string Type => "multipolygon";

        public Polygon[] Polygons { get; set; }
    }

    // vertices: x,y,z per vertex; faces: vertex indexes per face.
    public class Mesh : GeometryBase
    {
        public override string Type => "mesh";

        public double[][] vertices { get; set; }
        public int[][] faces { get; set; }
    }

    // A named layer; Color is "#RRGGBB" or "".
    public class GeometryGroup : GeometryBase
    {
        public override string Type => "group";

        public string Name { get; set; }
        public string Color { get; set; }
        public GeometryBase[] items { get; set; } = new GeometryBase[0];
    }

    public class LineSegment
    {
        public LineSegment()
        {
        }

        public LineSegment(double[] a, double[] b)
        {
            Points = new[] { a, b };
        }

        public double[][] Points { get; set; }
    }
}
