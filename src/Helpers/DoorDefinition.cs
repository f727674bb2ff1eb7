using Rhino.Geometry;

namespace Finch
{
    // A Finch door type: its width in mm and its 2d symbol at that width (centred on the origin, wall along X, opening towards +Y).
    public class DoorDefinition
    {
        public DoorDefinition(double width, params Polyline[] shape2d)
        {
            Width = width;
            Shape2d = shape2d;
        }

        public double Width { get; }
        public Polyline[] Shape2d { get; }
    }
}
