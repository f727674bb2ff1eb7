/*
 * Places a plan object's template geometry in the world and previews it. ComputeTransform builds
 * one placement from the instance's location, direction and flip flag, and the static helpers
 * apply it to the template's 2D shape, inner bounds and accessibility bounds. Boundingbox and
 * DrawViewportWires both go through EnsureCache. The cache is tied to the identity of Value, and
 * Transform and DuplicateGeometry each produce a new goo around a duplicate, which starts with its
 * own empty cache.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperTypes
{
    // Goo wrapper around a GH_PlanObject, previewing its 2D shape and inner bounds placed by the
    // instance's location, direction and flip.
    public class PlanObjectType : GH_GeometricGoo<GH_PlanObject>, IGH_PreviewData
    {
        public PlanObjectType(GH_PlanObject gh_PlanObject)
        {
            Value = gh_PlanObject;
        }

        public override string TypeName => "PlanObject";
        public override string TypeDescription => "A plan object instance with its template (geometry, bounds, name).";
        /// <summary>
        /// Both a non-null value and the value's own IsValid are required.
        /// </summary>
        public override bool IsValid => Value != null && Value.IsValid();

        /// <summary>
        /// The clipping box is the same as the bounding box, so everything that is drawn stays
        /// inside it.
        /// </summary>
        public BoundingBox ClippingBox => Boundingbox;

        // The placed shape and inner bounds are cached per Value instance, since preview and
        // bounding box queries ask for them on every redraw.
        private GH_PlanObject _cachedFor;
        private List<GeometryBase> _cachedShape2d;
        private List<Curve> _cachedInnerBounds;

        private void EnsureCache()
        {
            // The cache is keyed on reference identity. A GH_PlanObject changed in place would
            // keep returning stale geometry, which is why Transform works on a duplicate. When
            // Value is null this also returns at once, so callers check for null first.
            if (ReferenceEquals(_cachedFor, Value))
                return;

            _cachedFor = Value;
            // For an invalid value both lists are null, so every caller checks validity before
            // iterating.
            _cachedShape2d = Value != null && Value.IsValid() ? GetPlanObjectShape2d(Value) : null;
            _cachedInnerBounds = Value != null && Value.IsValid() ? GetPlanObjectInnerBounds(Value) : null;
        }

        public override BoundingBox Boundingbox
        {
            get
            {
                // A null or invalid value yields an empty box.
                BoundingBox bb = BoundingBox.Empty;

                if (Value == null || !Value.IsValid())
                    return bb;

                EnsureCache();

                // The box covers every piece of shape geometry plus the inner bounds.
                // Accessibility (outer) bounds are not included.
                foreach (var g in _cachedShape2d)
                    bb.Union(g.GetBoundingBox(false));

                foreach (Curve c in _cachedInnerBounds)
                    bb.Union(c.GetBoundingBox(false));

                return bb;
            }
        }

        /// <summary>
        /// The transform argument is ignored and the placed box is returned.
        /// </summary>
        public override BoundingBox GetBoundingBox(Transform xform) => Boundingbox;

        /// <summary>
        /// Duplicating the value gives the new goo a separate instance and therefore a fresh cache.
        /// </summary>
        public override IGH_GeometricGoo DuplicateGeometry() => new PlanObjectType(Value.Duplicate());

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var duplicate = Value.Duplicate();
            duplicate.Transform(xform);
            return new PlanObjectType(duplicate);
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            return null;
        }

        /// <summary>
        /// Falls back to the type name when there is no value.
        /// </summary>
        public override string ToString() => Value?.ToString() ?? TypeName;

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (Value == null || !Value.IsValid())
                return;

            EnsureCache();

            // Only curves from the shape are drawn. Other geometry still counts toward the
            // bounding box but is not previewed.
            foreach (var obj in _cachedShape2d)
                if (obj is Curve c)
                    args.Pipeline.DrawCurve(c, args.Color);

            foreach (Curve outline in _cachedInnerBounds)
                args.Pipeline.DrawCurve(outline, args.Color);
        }

        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {

        }

        /// <summary>
        /// An invalid or null object gets the identity transform, leaving the template geometry
        /// where it was defined.
        /// </summary>
        public static Transform ComputeTransform(GH_PlanObject planObject)
        {
            if (planObject == null || !planObject.IsValid())
                return Rhino.Geometry.Transform.Identity;

            Finch.Api.PlanObjectInstance instance = planObject.Instance;
            Point3d origin = new Point3d(instance.Location[0], instance.Location[1], instance.Location[2]);
            // Only the X and Y of the direction set the angle; for example, direction (0, 1, z)
            // gives π/2.
            double angle = Math.Atan2(instance.Direction[1], instance.Direction[0]);

            // The rotation turns about the world Z axis through the full location point.
            Transform rotate = Rhino.Geometry.Transform.Rotation(angle, origin);
            Transform translate = Rhino.Geometry.Transform.Translation(origin.X, origin.Y, 0);
            // In RhinoCommon the right-hand factor applies first, so geometry is moved by (x, y,
            // 0) and then rotated about the location. For example, template point (1,0,0) with
            // location (10,5,0) and direction (0,1,0) is moved to (11,5,0) and then rotated to
            // (10,6,0).
            Transform placement = rotate * translate;
            // The flip is the right-hand factor, so it mirrors Y in template space before
            // placement.
            if (instance.IsFlipped)
                placement *= flipTransform;
            return placement;
        }

        public static Plane GetPlanObjectPlane(GH_PlanObject planObject)
        {
            // The plane starts at WorldXY and receives the same placement as the geometry, so its
            // origin is the placed template origin.
            Plane result = Plane.WorldXY;
            result.Transform(ComputeTransform(planObject));
            return result;
        }

        public static List<GeometryBase> GetPlanObjectShape2d(GH_PlanObject planObject)
        {
            var result = new List<GeometryBase>();
            // A missing template or shape returns an empty list rather than null.
            if (planObject?.Template?.Shape2d == null) return result;

            var rTransform = ComputeTransform(planObject);
            foreach (var finchGeometry in planObject.Template.Shape2d)
            {
                if (finchGeometry == null) continue;
                object converted = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(finchGeometry, false);
                // Converted geometry is transformed in place and added to the result; nested lists
                // are flattened into it.
                AppendConverted(converted, rTransform, result);
            }

            return result;
        }

        public static List<Curve> GetPlanObjectInnerBounds(GH_PlanObject planObject)
        {
            // Inner bounds come from the template's Bounds, outer bounds from AccessibilityBounds,
            // and both use the same placement.
            return PolygonToCurves(planObject?.Template?.Bounds, ComputeTransform(planObject));
        }

        public static List<Curve> GetPlanObjectOuterBounds(GH_PlanObject planObject)
        {
            return PolygonToCurves(planObject?.Template?.AccessibilityBounds, ComputeTransform(planObject));
        }

        /// <summary>
        /// Converts a Finch polygon into Rhino polyline curves, transformed by <paramref name="rTransform"/>.
        /// </summary>
        private static List<Curve> PolygonToCurves(Finch.Api.Geometry.GeometryBase geometry, Transform rTransform)
        {
            var result = new List<Curve>();
            if (geometry == null) return result;

            // Only a list result is handled, and only Polyline items in it; any other converted
            // item is dropped.
            if (RhinoHelper.ConvertFinchGeometryToRhinoGeometry(geometry, false) is List<object> converted)
            {
                foreach (object item in converted)
                {
                    if (item is Polyline pl)
                    {
                        pl.Transform(rTransform);
                        result.Add(pl.ToPolylineCurve());
                    }
                }
            }

            return result;
        }

        // The converter can return a Polyline, a BezierCurve, a GeometryBase or a list of any mix
        // of those; each is transformed and added as Rhino geometry, nested lists recursively.
        private static void AppendConverted(object converted, Transform rTransform, List<GeometryBase> result)
        {
            if (converted == null) return;

            if (converted is Polyline poly)
            {
                poly.Transform(rTransform);
                result.Add(poly.ToPolylineCurve());
            }
            else if (converted is BezierCurve bezier)
            {
                var nc = bezier.ToNurbsCurve();
                // A Bezier that fails to convert to NURBS is skipped.
                if (nc == null) return;
                nc.Transform(rTransform);
                result.Add(nc);
            }
            else if (converted is GeometryBase gb)
            {
                gb.Transform(rTransform);
                result.Add(gb);
            }
            else if (converted is List<object> list)
            {
                foreach (object item in list)
                    AppendConverted(item, rTransform, result);
            }
        }

        /// <summary>
        /// Negates Y; applied to template geometry before placement when the instance is flipped.
        /// </summary>
        static readonly Transform flipTransform = Rhino.Geometry.Transform.Diagonal(1, -1, 1);
    }
}
