/*
 * Wraps a GH_Transition and builds its door curves for preview and bounds. GetTransitionGeometry
 * takes the door outline from DoorHelper, optionally mirrors it in local space, then scales,
 * rotates and moves it to the transition's location. The geometry is rebuilt on every Boundingbox
 * and preview call, with no caching. Transform returns new goo around a transformed duplicate.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Finch.Api;

namespace Finch.GrasshopperTypes
{
    public class TransitionType : GH_GeometricGoo<GH_Transition>, IGH_PreviewData
    {
        /// <summary>
        /// Mirroring across the plane whose normal is Y negates the Y coordinate of local door
        /// geometry.
        /// </summary>
        public static readonly Transform isFlippedTransform = Rhino.Geometry.Transform.Mirror(new Plane(new Point3d(0, 0, 0), new Vector3d(0, 1, 0)/*The surface you mirror over */));

        static private List<object> GetDoorCurve(Transition transition)
        {
            return DoorHelper.GetDoorGeometry(transition);
        }

        public override BoundingBox Boundingbox
        {
            get
            {
                // The curves are rebuilt from the transition on every access.
                var gs = GetTransitionGeometry(Value.Transition);
                BoundingBox bb = BoundingBox.Empty;
                foreach (var g in gs)
                {
                    bb.Union(g.GetBoundingBox(false));
                }
                return bb;
            }
        }

        public override string TypeName => "Transition";

        public override string TypeDescription => "A Transition between two spaces";

        public BoundingBox ClippingBox => Boundingbox;

        /// <summary>
        /// Validity is left entirely to the wrapped transition.
        /// </summary>
        public override bool IsValid => Value.IsValid();

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new TransitionType(Value.Duplicate());
        }

        public TransitionType(GH_Transition gh_Transition)
        {
            Value = gh_Transition;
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
            var duplicate = Value.Duplicate();
            duplicate.Transform(xform);
            return new TransitionType(duplicate);
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (Value == null) return;

            var gs = GetTransitionGeometry(Value.Transition);

            foreach (var g in gs)
            {
                args.Pipeline.DrawCurve(g, args.Color);
            }
        }

        public static List<Curve> GetTransitionGeometry(Transition transition)
        {
            // The location's Z is dropped, so doors are always placed at Z = 0.
            var transitionPoint = new Point3d(transition.Location[0], transition.Location[1], 0);

            var doorDirection = new Vector3d(transition.Direction[0], transition.Direction[1], transition.Direction[2]);

            var transitionShape = GetDoorCurve(transition);

            double angle = Math.Atan2(doorDirection.Y, doorDirection.X);
            bool reverseFlip = false;

            // Atan2 gives exactly π only when Y is zero and X is negative, as with direction (-1,
            // 0, 0). In that case the curve gets an extra Y mirror.
            if (angle - Math.PI == 0)
            {
                reverseFlip = true;
            }

            // A scale of zero is treated as 1, so unset scales do not collapse the door to a
            // point.
            double scale = (transition.Scale == 0) ? 1 : transition.Scale;
            Transform sizeTransform = Rhino.Geometry.Transform.Scale(transitionPoint, scale);
            Transform rotateTransform = Rhino.Geometry.Transform.Rotation(Vector3d.XAxis, doorDirection, transitionPoint);

            var matrix = Rhino.Geometry.Transform.Translation(transitionPoint.X, transitionPoint.Y, transitionPoint.Z);
            // The right-hand factor applies first: move, then rotate about the location, then
            // scale about it. For example, local point (1,0,0) with location (2,3), direction
            // (0,1,0) and scale 2 goes to (3,3,0), then (2,4,0), then (2,5,0).
            var combined = sizeTransform * rotateTransform * matrix;

            var gs = new List<Rhino.Geometry.Curve>();
            foreach (var doorObject in transitionShape)
            {
                var curve = doorObject as Curve;
                // Only curves are kept from the door geometry; anything else is skipped.
                if (curve == null) continue;

                if (reverseFlip)
                {
                    curve.Transform(isFlippedTransform);
                }

                // The mirrors are applied in local space before placement. When both reverseFlip
                // and IsFlipped are set they cancel out and the curve ends up unmirrored.
                if (transition.IsFlipped)
                {
                    curve.Transform(isFlippedTransform);
                }

                curve.Transform(combined);
                gs.Add(curve);
            }

            return gs;
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {

        }
    }
}
