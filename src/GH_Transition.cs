/*
 * Wraps a Finch transition and exposes its flip flag, location and direction as pass-through
 * properties. It adds point conversion, duplication through the transition's Clone, in-place
 * transformation and a null check. LocationP3D and Transform index the arrays directly, so each
 * needs three location values, and Transform also needs three direction values.
 */
using Finch.Api;

using Grasshopper.Kernel;

using Rhino.Geometry;

namespace Finch.GrasshopperPlugin
{
    public class GH_Transition
    {
        public Transition Transition { get; private set; }

        public bool IsFlipped
        {
            get { return Transition.IsFlipped; }
            set { Transition.IsFlipped = value; }
        }

        public double[] Location
        {
            get { return Transition.Location; }
            set { Transition.Location = value; }
        }

        /// <summary>
        /// Builds a new point from the first three location values on every read.
        /// </summary>
        public Point3d LocationP3D => new Point3d(Location[0], Location[1], Location[2]);

        public double[] Direction
        {
            get { return Transition.Direction; }
            set { Transition.Direction = value; }
        }

        public GH_Transition(Transition transition)
        {
            Transition = transition;
        }

        internal GH_Transition Duplicate()
        {
            return new GH_Transition(Transition.Clone());
        }

        internal void Transform(Transform xform)
        {
            Point3d p = new Point3d(Location[0], Location[1], Location[2]);
            Vector3d v = new Vector3d(Direction[0], Direction[1], Direction[2]);
            p.Transform(xform);
            v.Transform(xform);
            // Replaces both arrays with new three-value ones. The direction is rotated and scaled
            // but not translated.
            Location = new double[] { p.X, p.Y, p.Z };
            Direction = new double[] { v.X, v.Y, v.Z };
        }

        public override string ToString()
        {
            return Transition.ToString();
        }

        internal bool IsValid()
        {
            if (Transition == null)
                return false;
            return true;
        }
    }
}
