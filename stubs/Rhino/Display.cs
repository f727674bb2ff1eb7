// Stand-in for RhinoCommon (Rhino 7 SDK): display pipeline and viewport used by previews. Written from the plug-in's calls; not McNeel's code.
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    // Records what is drawn instead of drawing it.
    public class DisplayPipeline
    {
        // Host-facing: drawn points (Point3d), curves, breps, and texts ((string Text, Color Color, Plane Plane, double Height)), in order.
        public List<object> Drawn { get; } = new List<object>();

        public void DrawPoint(Point3d point)
        {
            Drawn.Add(point);
        }

        public void DrawCurve(Curve curve, Color color)
        {
            Drawn.Add(curve);
        }

        public void DrawBrepWires(Brep brep, Color color)
        {
            Drawn.Add(brep);
        }

        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic,
            TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment)
        {
            Drawn.Add((Text: text, Color: color, Plane: textPlane, Height: height));
        }
    }

    // A plain front view at scale 1.
    public class RhinoViewport
    {
        public bool GetCameraFrame(out Plane frame)
        {
            frame = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
            return true;
        }

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = 1;
            return true;
        }
    }
}
