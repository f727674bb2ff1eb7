/*
 * Plain data classes for a variant's building hierarchy: buildings placed through input groups,
 * stories with wall guides, units on stories and spaces in units. Walls, segments, dividers,
 * balconies, windows, doors and placed objects attach by story or unit id. Items refer to their
 * parents only through these string ids, never through object references.
 */
using System.Collections.Generic;
using Finch.Api.Geometry;

namespace Finch.Api
{
    public class Building
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Typed as GeometryBase, so when GeometryBaseConverter is registered, the concrete class
        /// comes from the geometry's own type field.
        /// </summary>
        public GeometryBase Mesh { get; set; }
        public string InputGroupId { get; set; }
    }

    // The placement of a building: anchor point and direction.
    public class InputGroup
    {
        public string Id { get; set; }
        public double[] Location { get; set; }
        public double[] Direction { get; set; }
    }

    public class Story
    {
        public string Id { get; set; }
        public double Height { get; set; }
        public GeometryBase InteriorPolygon { get; set; }
        public GeometryBase ExteriorPolygon { get; set; }
        public WallGuides WallGuides { get; set; }
    }

    public class Unit
    {
        public string Id { get; set; }
        public string StoryId { get; set; }
        public string ProgramID { get; set; }
        public Polygon BoundsPolygon { get; set; }
        public Polygon Polygon { get; set; }
        public Polygon GiaBoundary { get; set; }
    }

    public class Space
    {
        public string Id { get; set; }
        public string UnitId { get; set; }
        public string SpaceTypeId { get; set; }
        public Polygon Polygon { get; set; }
        public Polygon BoundsPolygon { get; set; }
    }

    // Scope is "story" or "unit".
    public class Wall
    {
        public string Scope { get; set; }
        public string StoryId { get; set; }
        public string UnitId { get; set; }
        public GeometryBase MultiPolygon { get; set; }
        public GeometryBase Mesh { get; set; }
    }

    public class WallSegment
    {
        public string StoryId { get; set; }
        public string UnitId { get; set; }
        public GeometryBase Segment { get; set; }
        public GeometryType Geometry { get; set; }
    }

    public class Divider
    {
        public string StoryId { get; set; }
        public string UnitId { get; set; }
        public GeometryBase Segment { get; set; }
    }

    // A balcony as the variant's outputs give it back, already cut to the facade.
    public class Balcony
    {
        public string StoryId { get; set; }
        public Polygon Polygon { get; set; }
        public List<GeometryBase> Meshes { get; set; }
        public double Area { get; set; }
        public string SpaceTypeId { get; set; }
        public string ProgramId { get; set; }
    }

    // Scale 0 means 1; a null SillHeight or Height means the definition's default.
    public class Window
    {
        public string DefinitionId { get; set; }
        public double[] Location { get; set; }
        public double[] Direction { get; set; }
        public double Scale { get; set; }
        /// <summary>
        /// Nullable so that an absent value stays distinct from an explicit 0.
        /// </summary>
        public double? SillHeight { get; set; }
        public double? Height { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow: the clone shares the Location and Direction arrays with the
        /// original, so editing an element of one edits both; assign a new array to change only the
        /// copy.
        /// </summary>
        public Window Clone() => (Window)MemberwiseClone();
    }

    // A door. Scale 0 means 1.
    public class Transition
    {
        public string DefinitionId { get; set; }
        public double[] Location { get; set; }
        public double[] Direction { get; set; }
        public bool IsFlipped { get; set; }
        public double Scale { get; set; }

        /// <summary>
        /// Shallow in the same way as Window.Clone: the Location and Direction arrays stay shared.
        /// </summary>
        public Transition Clone() => (Transition)MemberwiseClone();

        public override string ToString()
        {
            // Location and Direction must each hold at least two elements, or this throws.
            // Example: id "d1", location (1,2), direction (0,1), scale 1, flipped gives "d1 XY:1,
            // 2 Dir:0, 1 Scale:1 Flipped".
            return $"{DefinitionId} XY:{Location[0]}, {Location[1]} Dir:{Direction[0]}, {Direction[1]} Scale:{Scale}" + (IsFlipped ? " Flipped" : "");
        }
    }

    // A placed plan object; PlanObjectTemplateId is the id of its FurnitureObject.
    public class PlanObjectInstance
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string ObjectType { get; set; }
        public string PlanObjectTemplateId { get; set; }
        public string StoryId { get; set; }
        public string UnitId { get; set; }
        public double[] Location { get; set; }
        public double[] Direction { get; set; }
        public bool IsFlipped { get; set; }
    }
}
