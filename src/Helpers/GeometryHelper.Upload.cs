/*
 * Moves windows and plan balconies from variant coordinates into a plan template's local frame,
 * and derives stable balcony ids. Both transform methods invert the template's Finch matrix once
 * through ToLocal. They then build new objects, converting each Finch point to Rhino, transforming
 * it and converting it back. DeterministicBalconyId hashes a rounded text form of an outline
 * together with its story id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Finch.Api;
using Rhino.Geometry;
using FinchGeometry = Finch.Api.Geometry;

namespace Finch
{
    public static partial class GeometryHelper
    {
        /// <summary>
        /// Windows in the local coordinates of a plan template that transform (a Finch matrix) places in the variant.
        /// </summary>
        public static List<Window> TransformWindowsToLocalCoords(List<Window> windows, double[] transform)
        {
            Transform toLocal = ToLocal(transform);
            // Directions go through the Vector3d overload of Moved, which ignores the translation
            // part of the inverse, so only its linear part turns them.
            return windows.Select(w => new Window
            {
                DefinitionId = w.DefinitionId,
                Location = ToFinchGeometry(Moved(RhinoHelper.ConvertFinchPointToRhinoPoint(w.Location), toLocal)),
                Direction = ToFinchGeometry(Moved(RhinoHelper.ConvertFinchVectorToRhinoVector(w.Direction), toLocal)),
                Scale = w.Scale,
                SillHeight = w.SillHeight,
                Height = w.Height
            }).ToList();
        }

        public static List<PlanBalcony> TransformBalconiesToLocalCoords(List<PlanBalcony> balconies, double[] transform)
        {
            Transform toLocal = ToLocal(transform);
            return balconies.Select(b => new PlanBalcony
            {
                Id = b.Id,
                Polygon = new FinchGeometry.Polygon(b.Polygon.Polylines.Select(ring => new FinchGeometry.Polyline
                {
                    points = ring.points.Select(p => ToFinchGeometry(Moved(RhinoHelper.ConvertFinchPointToRhinoPoint(p), toLocal))).ToArray()
                }).ToArray()),
                SpaceTypeId = b.SpaceTypeId,
                ProgramId = b.ProgramId
            }).ToList();
        }

        /// <summary>
        /// The same id for the same outline on the same story, so that a balcony sent again keeps its id.
        /// </summary>
        public static string DeterministicBalconyId(FinchGeometry.Polygon polygon, string storyId)
        {
            // Coordinates are rounded to six decimals and printed in the invariant culture, so
            // float noise and locale don't change the id; rings are joined by |, points by ; and
            // coordinates by commas.
            string outline = string.Join("|", polygon.Polylines.Select(ring => string.Join(";", ring.points.Select(p =>
                string.Join(",", p.Select(c => Math.Round(c, 6).ToString(CultureInfo.InvariantCulture)))))));
            using (var md5 = MD5.Create())
            {
                // MD5 yields 16 bytes, exactly what the Guid constructor takes, so the hash
                // becomes a GUID string.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(storyId + "|" + outline))).ToString();
            }
        }

        // The inverse of the template's placement; no placement is the identity.
        private static Transform ToLocal(double[] transform)
        {
            // A singular matrix, such as one that scales by zero, can't be undone, so both
            // transform methods throw here.
            if (!FinchToRhinoTransform(transform).TryGetInverse(out Transform toLocal))
            {
                throw new ArgumentException("The plan template's transform has no inverse");
            }
            return toLocal;
        }

        private static Point3d Moved(Point3d point, Transform xform)
        {
            // Point3d is a struct, so this transforms a copy and leaves the caller's point
            // unchanged.
            point.Transform(xform);
            return point;
        }

        private static Vector3d Moved(Vector3d vector, Transform xform)
        {
            vector.Transform(xform);
            return vector;
        }
    }
}
