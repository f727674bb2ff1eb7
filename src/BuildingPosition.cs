/*
 * Holds one building placement as a location, a direction, a group identifier and an interior
 * anchor point, and gives the plugin a copy, a bounding box, in-place transformation, a text form
 * and a validity check. Transform moves all three geometric fields together so that they stay
 * consistent with one another.
 */
using Rhino.Geometry;

using System;

namespace Finch.GrasshopperPlugin
{
    public class BuildingPosition
    {
        public Point3d Location;
        public Vector3d Direction;
        public string GroupId;
        public Point3d InteriorAnchorPoint;

        internal BuildingPosition Duplicate()
        {
            return new BuildingPosition()
            {
                Location = new Point3d(Location.X, Location.Y, Location.Z),
                Direction = new Vector3d(Direction.X, Direction.Y, Direction.Z),
                GroupId = GroupId,
                InteriorAnchorPoint = InteriorAnchorPoint
            };
        }

        internal BoundingBox GetBoundingBox()
        {
            // The box is the degenerate one around InteriorAnchorPoint alone, so Location and
            // Direction play no part in it.
            return new BoundingBox(InteriorAnchorPoint, InteriorAnchorPoint);
        }

        internal void Transform(Transform xform)
        {
            // Point3d and Vector3d are structs, so calling Transform on the fields changes them in
            // place. Vector transformation ignores translation, so a pure move shifts both points
            // but leaves Direction as it was.
            Location.Transform(xform);
            Direction.Transform(xform);
            InteriorAnchorPoint.Transform(xform);
        }

        public override string ToString()
        {
            return GroupId + Environment.NewLine + Location.ToString() + Environment.NewLine + Direction.ToString() + Environment.NewLine + InteriorAnchorPoint.ToString();
        }

        internal bool IsValid()
        {
            if (Location == null)
                return false;
            if (Direction == null)
                return false;
            // A null or empty GroupId makes the position invalid.
            if (GroupId == null || GroupId == "")
                return false;
            if (InteriorAnchorPoint == null)
                return false;
            return true;
        }
    }
}
