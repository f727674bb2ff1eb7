/*
 * Reads the site boundary stored on a variant and outputs it as polyline curves, with one branch
 * per parcel. The stored value is expected to be a MultiPolygon. Each polygon's rings are
 * converted through RhinoHelper, and only the polyline results are kept as curves. Missing
 * packages, keys or polygons end the solve early without setting the output.
 */
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperComponents
{
    public class SiteBoundaryComponent : FinchDataPackageReciever
    {
        public override Guid ComponentGuid => new Guid("35C5F9A8-B89D-4A06-BEDB-A57C4C5D8165");
        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.centerline.png");
        public override List<string> VariantData => new List<string>() { "inputs/site_boundary" };

        protected override string ComponentHelp => $"One branch per parcel. Within a branch the first curve is the outer boundary and any others are holes cut out of it, so a site with a courtyard comes back as two curves in one branch rather than as two parcels.<br/><br/>Use Site Boundary Upload to write it back.";

        public SiteBoundaryComponent()
          : base("Site Boundary", "Site Boundary", "Reads the site boundary parcels stored on a variant", "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(siteBoundaryName, "SB", $"Site boundary, one branch per parcel. The first curve in a branch is the outer boundary, any others are holes.", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // Each early return leaves the output unset for this package instead of writing an
            // empty tree.
            if (finchDataPackage?.VariantData == null)
                return;

            if (!finchDataPackage.VariantData.ContainsKey("inputs/site_boundary"))
                return;

            var multiPolygon = finchDataPackage.VariantData["inputs/site_boundary"].Value as MultiPolygon;
            if (multiPolygon?.Polygons == null)
                return;

            var tree = new DataTree<object>();

            for (int p = 0; p < multiPolygon.Polygons.Length; p++)
            {
                // The polygon index is appended to the incoming path. For example, path {0} and
                // the second polygon give branch {0;1}.
                var polygonPath = path.AppendElement(p);
                var rings = multiPolygon.Polygons[p]?.Polylines?.ToList();
                List<object> geometry = RhinoHelper.ConvertFinchGeometryToRhinoGeometries(rings);

                // Geometry that does not convert to a Polyline is dropped. Each remaining ring
                // becomes a PolylineCurve in the order the rings come back from the helper.
                tree.AddRange(geometry.OfType<Rhino.Geometry.Polyline>().Select(ring => ring.ToPolylineCurve()), polygonPath);
            }

            DA.SetDataTree(Params.IndexOfOutputParam(siteBoundaryName), tree);
        }

        private static readonly string siteBoundaryName = "Site Boundary";
    }
}
