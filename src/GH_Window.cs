/*
 * Wraps a Finch window and passes location, direction, scale, sill height and height straight
 * through to it. It adds point conversion, Clone-based duplication, in-place transformation, a
 * text summary and a null check. LocationP3D and Transform read three values from the location and
 * direction arrays, and ToString reads the first two of each.
 */
using Finch.Api;

using Grasshopper.Kernel;

using Rhino.Geometry;


namespace Finch.GrasshopperPlugin
{
    public class GH_Window
    {
        public Window Window { get; private set; }

        public double[] Location
        {
            get { return Window.Location; }
            set { Window.Location = value; }
        }

        public Point3d LocationP3D => new Point3d(Location[0], Location[1], Location[2]);

        public double[] Direction
        {
            get { return Window.Direction; }
            set { Window.Direction = value; }
        }

        public double Scale
        {
            get { return Window.Scale; }
            set { Window.Scale = value; }
        }

        /// <summary>
        /// A null sill height or height means there is no value, and ToString then leaves that part
        /// out.
        /// </summary>
        public double? SillHeight
        {
            get { return Window.SillHeight; }
            set { Window.SillHeight = value; }
        }

        public double? Height
        {
            get { return Window.Height; }
            set { Window.Height = value; }
        }

        public GH_Window(Window window)
        {
            Window = window;
        }

        internal GH_Window Duplicate()
        {
            return new GH_Window(Window.Clone());
        }

        internal void Transform(Transform xform)
        {
            Point3d p = new Point3d(Location[0], Location[1], Location[2]);
            Vector3d v = new Vector3d(Direction[0], Direction[1], Direction[2]);
            p.Transform(xform);
            v.Transform(xform);
            // Only location and direction change. Scale, sill height and height keep their values,
            // even under a scaling transform.
            Location = new double[] { p.X, p.Y, p.Z };
            Direction = new double[] { v.X, v.Y, v.Z };
        }

        public override string ToString()
        {
            string s = "";
            if (Window.DefinitionId != null)
                s += Window.DefinitionId;
            string sillHeightString = SillHeight.HasValue ? $" Sill:{SillHeight.Value}" : "";
            string heightString = Height.HasValue ? $" H:{Height.Value}" : "";
            // For example, definition id W1, location [2, 3, 0], direction [1, 0, 0], scale 1,
            // sill 0.9 and no height give "W1 XY:2, 3 Dir:1, 0 Scale:1 Sill:0.9".
            return $"{s} XY:{Location[0]}, {Location[1]} Dir:{Direction[0]}, {Direction[1]} Scale:{Scale}{sillHeightString}{heightString}";
        }

        internal bool IsValid()
        {
            if (Window == null)
                return false;
            return true;
        }
    }
}
