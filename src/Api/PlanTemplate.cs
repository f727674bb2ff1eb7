using System.Collections.Generic;
using Finch.Api.Geometry;

namespace Finch.Api
{
    // A unit layout of a plan library.
    public class PlanTemplate
    {
        public const string VisibilityPublic = "public";
        public const string VisibilityPrivate = "private";

        public string Name { get; set; }
        public string MeasurementSystem { get; set; }
        public string Continent { get; set; }
        public string Visibility { get; set; }
        public Location Location { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public Polygon Bounds { get; set; }
        public List<WallTemplate> Walls { get; set; }
        public WallGuides WallGuides { get; set; }
        public List<Constraint> Constraints { get; set; }
        public List<PlanContainer> SubContainers { get; set; }
        public List<SpaceType> SpaceTypes { get; set; } = new List<SpaceType>();
        public List<Program> Programs { get; set; }
        public List<Transition> Transitions { get; set; }
        public List<Window> Windows { get; set; }
        public List<FurnitureObject> PlanObjectTemplates { get; set; }
        public List<PlanObjectInstance> PlanObjects { get; set; }
    }

    // An entry of a plan library listing.
    public class PlanTemplateSummary
    {
        public string Id { get; set; }
    }

    public class WallTemplate
    {
        public GeometryBase MultiPolygon { get; set; }
    }

    // A space inside a plan template; Transform is a 4x4 matrix of 16 numbers.
    public class PlanContainer
    {
        public string SpaceTypeId { get; set; }
        public Polygon Bounds { get; set; }
        public double[] Transform { get; set; }
    }

    // The wall centre-line graph of a story or template; Guides is keyed by edge index ("0", "1"...).
    public class WallGuides
    {
        public Dictionary<string, WallGuideGeometry> Guides { get; set; }
        public EdgeGraph EdgeGraph { get; set; } = new EdgeGraph();
    }

    // Vertices are x,y,z; Edges is n x 2 vertex indexes.
    public class EdgeGraph
    {
        public double[][] Vertices { get; set; }
        public int[,] Edges { get; set; }
    }

    public class WallGuideGeometry
    {
        public GeometryType Type { get; set; }
        public string Source { get; set; }
    }

    // Type is "simple" (a wall, Width in mm) or "none" (a separator).
    public class GeometryType
    {
        public GeometryType()
        {
        }

        public GeometryType(string type, double width = 0)
        {
            Type = type;
            Width = width;
        }

        public string Type { get; set; }
        public double Width { get; set; }
    }

    // A wall or separator to add to a story.
    public class WallGuideSegment
    {
        public GeometryType Geometry { get; set; }
        public LineSegment LineSegment { get; set; }
    }

    // Type "verticesFixedDistance" keeps the two Vertices (x,y,z) at their distance.
    public class Constraint
    {
        public string Type { get; set; }
        public double[][] Vertices { get; set; }
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    // A balcony to put on a story's plan template; null SpaceTypeId or ProgramId means unassigned.
    public class PlanBalcony
    {
        public string Id { get; set; }
        public Polygon Polygon { get; set; }
        public string SpaceTypeId { get; set; }
        public string ProgramId { get; set; }
    }
}
