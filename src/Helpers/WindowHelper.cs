using System.Collections.Generic;
using System.Linq;
using Finch.Api;
using Rhino;
using Rhino.Geometry;

namespace Finch
{
    /// <summary>
    /// Finch's window types (the DefinitionId of a window), their sizes and symbols.
    /// </summary>
    public static class WindowHelper
    {
        public static readonly Dictionary<string, WindowDefinition> WindowDefinitions = new Dictionary<string, WindowDefinition>
        {
            { "standard", new WindowDefinition(1200, 900, 1200) },
            { "floor_to_ceiling", new WindowDefinition(1200, 0, 2400) },
            { "small", new WindowDefinition(600, 1200, 600) }
        };

        /// <summary>
        /// The 2d symbol at the definition width, centred on the origin in a wall along X: the frame and the glass line.
        /// </summary>
        public static List<object> GetWindowGeometry(string definitionId)
        {
            double half = WindowDefinitions[definitionId].Width / 2;
            var frame = new Polyline { new Point3d(-half, -50, 0), new Point3d(half, -50, 0), new Point3d(half, 50, 0), new Point3d(-half, 50, 0), new Point3d(-half, -50, 0) };
            return new List<object> { frame.ToPolylineCurve(), new LineCurve(new Point3d(-half, 0, 0), new Point3d(half, 0, 0)) };
        }

        /// <summary>
        /// The placed opening: a planar surface in the wall, centred on the location, from the sill height up.
        /// </summary>
        public static List<GeometryBase> GetWindow3DGeometry(Window window)
        {
            double scale = window.Scale == 0 ? 1 : window.Scale;
            var direction = new Vector3d(window.Direction[0], window.Direction[1], window.Direction[2]);
            var half = direction * (WindowDefinitions[window.DefinitionId].Width * scale / 2 / direction.Length);
            var up = Vector3d.ZAxis * GetEffectiveHeight(window);
            var start = new Point3d(window.Location[0], window.Location[1], window.Location[2] + GetEffectiveSillHeight(window)) + half * -1;
            var outline = new Polyline { start, start + half * 2, start + half * 2 + up, start + up, start };
            return Brep.CreatePlanarBreps(new[] { outline.ToPolylineCurve() }, RhinoDoc.ActiveDoc.ModelAbsoluteTolerance).Cast<GeometryBase>().ToList();
        }

        public static double GetEffectiveSillHeight(Window window)
        {
            return window.SillHeight ?? (WindowDefinitions.TryGetValue(window.DefinitionId, out var definition) ? definition.SillHeight : 0);
        }

        public static double GetEffectiveHeight(Window window)
        {
            return window.Height ?? (WindowDefinitions.TryGetValue(window.DefinitionId, out var definition) ? definition.Height : 0);
        }
    }
}
