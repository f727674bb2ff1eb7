/*
 * Wraps a BuildingPosition as Grasshopper geometric goo. Validity, bounding box, duplication and
 * transforms all delegate to the wrapped value. Transform works on a copy, so the original goo is
 * unchanged, and Morph is not supported.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Finch.GrasshopperTypes
{
    // Goo around a BuildingPosition, previewed as its interior anchor point.
    public class BuildingPositionType : GH_GeometricGoo<BuildingPosition>, IGH_PreviewData
    {
        public BuildingPositionType(BuildingPosition buildingPosition)
        {
            Value = buildingPosition;
        }

        /// <summary>
        /// Recomputed from the wrapped value on every access; nothing is cached.
        /// </summary>
        public override BoundingBox Boundingbox => Value.GetBoundingBox();
        public override string TypeName => "BuildingPosition";
        public override string TypeDescription => "BuildingPosition";
        public BoundingBox ClippingBox => Value.GetBoundingBox();
        public override bool IsValid => Value.IsValid();

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new BuildingPositionType(Value.Duplicate());
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            // The transform argument is ignored, so the untransformed box is returned.
            return Boundingbox;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // Returning null signals that this goo cannot be morphed.
            return null;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // The wrapped value is duplicated first so the transform does not move the geometry
            // held by this goo.
            var duplicate = Value.Duplicate();
            duplicate.Transform(xform);
            return new BuildingPositionType(duplicate);
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            args.Pipeline.DrawPoint(Value.InteriorAnchorPoint);
        }

        /// <summary>
        /// No mesh preview is drawn; only the point in DrawViewportWires shows.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {

        }
    }
}
