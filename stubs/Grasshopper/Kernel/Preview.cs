// Stand-in for the Grasshopper SDK (Rhino 7): viewport preview of components, parameters and goo. Written from the plug-in's calls; not McNeel's code.
using System.Drawing;
using Rhino.Display;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        RhinoViewport Viewport { get; }

        DisplayPipeline Display { get; }
    }

    public interface IGH_PreviewObject
    {
        void DrawViewportWires(IGH_PreviewArgs args);

        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        void DrawViewportWires(GH_PreviewWireArgs args);

        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(DisplayPipeline pipeline, Color color)
        {
            Pipeline = pipeline;
            Color = color;
        }

        public DisplayPipeline Pipeline { get; }

        public Color Color { get; }
    }

    public class GH_PreviewMeshArgs
    {
    }
}
