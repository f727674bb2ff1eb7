using System;
using System.Collections.Generic;
using System.Linq;
using Finch.Api;
using Rhino.Geometry;

namespace Finch
{
    /// <summary>
    /// Finch's door types (the DefinitionId of a transition), their widths and 2d symbols, and where a door sits.
    /// </summary>
    public static class DoorHelper
    {
        public static readonly Dictionary<string, DoorDefinition> DoorDefinitions = new Dictionary<string, DoorDefinition>
        {
            { "door", new DoorDefinition(900, Leaf(-450, 900, 1)) },
            { "double_door", new DoorDefinition(1600, Leaf(-800, 800, 1).Concat(Leaf(800, 800, -1)).ToArray()) },
            { "opening", new DoorDefinition(900, new Polyline { new Point3d(-450, 0, 0), new Point3d(450, 0, 0) }) }
        };

        /// <summary>
        /// The symbol's curves, unplaced and at the definition width; new curves on every call, since callers move them.
        /// None for an unknown door type.
        /// </summary>
        public static List<object> GetDoorGeometry(string definitionId)
        {
            if (definitionId == null || !DoorDefinitions.TryGetValue(definitionId, out DoorDefinition definition))
            {
                return new List<object>();
            }
            return definition.Shape2d.Select(polyline => (object)polyline.ToPolylineCurve()).ToList();
        }

        public static List<object> GetDoorGeometry(Transition transition)
        {
            return GetDoorGeometry(transition.DefinitionId);
        }

        /// <summary>
        /// The door's width: its definition's width times its scale (0 means 1); false for an unknown door type.
        /// </summary>
        public static bool TryGetTransitionWidth(Transition transition, out double width)
        {
            width = 0;
            if (transition.DefinitionId == null || !DoorDefinitions.TryGetValue(transition.DefinitionId, out DoorDefinition definition))
            {
                return false;
            }
            width = definition.Width * (transition.Scale == 0 ? 1 : transition.Scale);
            return true;
        }

        /// <summary>
        /// Origin at the door's location, X along its direction, Y towards the side it opens to: a flipped door's plane
        /// turns the other way (its Z points down).
        /// </summary>
        public static Plane CreateDoorPlane(Transition transition)
        {
            var origin = new Point3d(transition.Location[0], transition.Location[1], transition.Location[2]);
            var direction = new Vector3d(transition.Direction[0], transition.Direction[1], transition.Direction[2]);
            var side = Vector3d.CrossProduct(Vector3d.ZAxis, direction);
            return new Plane(origin, direction, transition.IsFlipped ? side * -1 : side);
        }

        // A leaf hinged at x = hinge and opened to +Y, and its quarter-circle swing down to the wall at hinge + towards * width.
        private static Polyline[] Leaf(double hinge, double width, int towards)
        {
            var swing = new Polyline();
            for (int i = 0; i <= 6; i++)
            {
                double angle = Math.PI / 12 * i;
                swing.Add(new Point3d(hinge + towards * width * Math.Sin(angle), width * Math.Cos(angle), 0));
            }
            return new[] { new Polyline { new Point3d(hinge, 0, 0), new Point3d(hinge, width, 0) }, swing };
        }
    }
}
