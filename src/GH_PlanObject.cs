/*
 * Wraps a Finch plan object instance with its furniture template. The flip flag, location and
 * direction are exposed as pass-through properties, so writes go straight to the wrapped instance.
 * LocationP3D, Transform and IsValid each require at least three location values, and Transform
 * and IsValid require at least two direction values. Duplicate copies the instance fields and
 * arrays but shares the same template object.
 */
using Finch.Api;

using Rhino.Geometry;

using System.Linq;

namespace Finch.GrasshopperPlugin
{
    public class GH_PlanObject
    {
        public PlanObjectInstance Instance { get; private set; }
        public FurnitureObject Template { get; private set; }

        public bool IsFlipped
        {
            get { return Instance.IsFlipped; }
            set { Instance.IsFlipped = value; }
        }

        public double[] Location
        {
            get { return Instance.Location; }
            set { Instance.Location = value; }
        }

        public double[] Direction
        {
            get { return Instance.Direction; }
            set { Instance.Direction = value; }
        }

        /// <summary>
        /// Null when there is no template.
        /// </summary>
        public string Name => Template?.Name;

        public Point3d LocationP3D
        {
            get
            {
                // A null or short array gives the origin instead of throwing. For example, a
                // location of [5, 3] gives (0, 0, 0).
                if (Location == null || Location.Length < 3)
                    return Point3d.Origin;
                return new Point3d(Location[0], Location[1], Location[2]);
            }
        }

        public GH_PlanObject(PlanObjectInstance instance, FurnitureObject template)
        {
            Instance = instance;
            Template = template;
        }

        internal GH_PlanObject Duplicate()
        {
            // The arrays are copied with ToArray, so transforming the duplicate does not change
            // the original's location or direction. The Template reference is shared, not copied.
            var planObject = new PlanObjectInstance()
            {
                Direction = Instance.Direction == null ? null : Instance.Direction.ToArray(),
                IsFlipped = Instance.IsFlipped,
                Id = Instance.Id,
                Location = Instance.Location == null ? null : Instance.Location.ToArray(),
                ObjectType = Instance.ObjectType,
                PlanObjectTemplateId = Instance.PlanObjectTemplateId,
                StoryId = Instance.StoryId,
                Type = Instance.Type,
                UnitId = Instance.UnitId
            };
            return new GH_PlanObject(planObject, Template);
        }

        internal void Transform(Transform xform)
        {
            // When the location or direction is too short, the object is left unchanged without
            // any error.
            if(Location == null || Location.Length < 3)
                return;
            if(Direction == null || Direction.Length < 2)
                return;
            var p = new Point3d(Location[0], Location[1], Location[2]);
            // A two-value direction such as [1, 0] becomes the vector (1, 0, 0) before it is
            // transformed.
            double d = Direction.Length > 2 ? Direction[2] : 0;
            var v = new Vector3d(Direction[0], Direction[1], d);
            p.Transform(xform);
            v.Transform(xform);
            // New arrays are assigned rather than written into, so after a transform the stored
            // direction always has three values.
            Location = new double[] { p.X, p.Y, p.Z };
            Direction = new double[] { v.X, v.Y, v.Z };
        }

        public override string ToString()
        {
            if (Template?.Name != null)
                return Template.Name;
            // Falls back to the template id and then to the literal "PlanObject".
            return Instance?.PlanObjectTemplateId ?? "PlanObject";
        }

        internal bool IsValid()
        {
            if (Instance == null)
                return false;
            if (Template == null)
                return false;
            if (Location == null || Location.Length < 3)
                return false;
            if (Direction == null || Direction.Length < 2)
                return false;

            return true;
        }
    }
}
