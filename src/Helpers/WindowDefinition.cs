namespace Finch
{
    // A Finch window type: its width and default sill height and height, in mm.
    public class WindowDefinition
    {
        public WindowDefinition(double width, double sillHeight, double height)
        {
            Width = width;
            SillHeight = sillHeight;
            Height = height;
        }

        public double Width { get; }
        public double SillHeight { get; }
        public double Height { get; }

        // Every Finch window type is stretched to the width asked for (Window gives each one a scale).
        public bool IsScalable => true;
    }
}
