using System.Collections.Generic;
using Finch.Api.Geometry;

namespace Finch
{
    // A plan object (furniture or fitting) of the object library; Bounds is its footprint, AccessibilityBounds adds the clearance.
    public class FurnitureObject
    {
        public FurnitureObject()
        {
        }

        public FurnitureObject(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public List<GeometryBase> Shape2d { get; set; }
        public Polygon Bounds { get; set; }
        public Polygon AccessibilityBounds { get; set; }
        public List<string> Tags { get; set; }
    }
}
