/*
 * Wraps a GH_Window as geometric goo and previews its 3D geometry from WindowHelper. Boundingbox
 * and DrawViewportWires both rebuild that geometry on every call. Transform and DuplicateGeometry
 * wrap a duplicate so the original is not changed.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperTypes
{
    //https://developer.rhino3d.com/guides/rhinocommon/preview-system-rhinocommon/
    public class WindowType : GH_GeometricGoo<GH_Window>, IGH_PreviewData
    {
        public override BoundingBox Boundingbox
        {
            get
            {
                // The window geometry is regenerated on each access; nothing is cached between
                // redraws.
                var gs = GetWindowGeometry(Value.Window);
                BoundingBox bb = BoundingBox.Empty;
                foreach (var g in gs)
                {
                    bb.Union(g.GetBoundingBox(false));
                }
                return bb;
            }
        }

        public override string TypeName => "Window";
        
        public override string TypeDescription => "A Window opening";

        public BoundingBox ClippingBox => Boundingbox;

        /// <summary>
        /// Validity is left entirely to the wrapped window.
        /// </summary>
        public override bool IsValid => Value.IsValid();

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new WindowType(Value.Duplicate());
        }

        public WindowType(GH_Window gh_Window)
        {
            Value = gh_Window;
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // The transform argument is ignored and the current box is returned.
            return Boundingbox;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return null;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The value is duplicated so the transform does not move this goo's window.
            var duplicate = Value.Duplicate();
            duplicate.Transform(xform);
            return new WindowType(duplicate);
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (Value == null) return;
            var gs = GetWindowGeometry(Value.Window);

            foreach (var g in gs)
            {
                // Breps are drawn as wireframes and curves directly; any other geometry type
                // counts toward the bounding box but is not previewed.
                if (g is Brep) args.Pipeline.DrawBrepWires((Brep)g, args.Color);
                else if (g is Curve) args.Pipeline.DrawCurve((Curve)g, args.Color);
            }
        }

        public static List<GeometryBase> GetWindowGeometry(Window window)
        {
            // Public and static, so the preview and the bounding box here use exactly the same
            // geometry as the window helper produces.
            return WindowHelper.GetWindow3DGeometry(window);
        }

        /// <summary>
        /// No shaded preview is drawn; only the wires appear.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {

        }

    }
}
