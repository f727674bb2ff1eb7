/*
 * An uploader that turns a tree of closed curves into a MultiPolygon site boundary for each
 * connected variant. GetData reads the whole curve tree and records whether the input has any
 * source. ConvertToVariantData then runs once per branch path: it chooses which curve branch
 * applies, drops null curves, and hands the rest to SiteBoundaryHelper along with the document
 * tolerance. Curves the helper skips are reported as a warning. A disconnected input or an
 * unmatched branch produces an error and no upload.
 */
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperComponents
{
    public class SiteBoundaryUploadComponent : FinchUploader
    {
        public SiteBoundaryUploadComponent() : base("Site Boundary Upload", "Site Boundary Up", "Uploads the site boundary parcels a variant is generated within", "Finch", FinchCategories.Geometry.ToString())
        {
            BaseWorker = new SiteBoundaryUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(siteBoundaryName, "SB", "Closed curves for the site boundary. A curve inside another becomes a hole in it, the rest become separate parcels.", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }

        public override Guid ComponentGuid => new Guid("3E449391-FBCA-41B5-B7A4-7ADBC323257A");
        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.centerline.png");
        protected override string ComponentHelp => "One pass per Finch Data branch, with Site Boundary read at that same branch path. A curve tree with exactly one branch is used for every connected variant; otherwise a variant with no matching branch is reported as an error rather than silently skipped.<br/><br/>Curves must be closed. One that cannot be closed is skipped with a warning rather than failing the whole upload. A curve lying inside another becomes a hole in it; curves beside each other become separate parcels.<br/><br/>Disconnecting the curve input is treated as a mistake, not as an instruction to clear the boundary, so a loose wire will not wipe your site.<br/><br/>This is an input the variant is generated from, so regenerate the variant in Finch afterwards.";
        public static readonly string siteBoundaryName = "Site Boundary";

        public class SiteBoundaryUploadWorker : FinchUploaderWorker
        {
            public SiteBoundaryUploadWorker(GH_Component parent) : base(parent) { }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var parent = this.Parent as SiteBoundaryUploadComponent;

                // The connection state comes from GetData. Checking it first means an unwired
                // input is reported as an error, so nothing that could look like an empty boundary
                // gets uploaded.
                if (!curveInputConnected)
                {
                    parent.Errors.Add(($"No curves connected, connect closed curves to set the site boundary", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                // get_Branch yields null when the tree has no branch at this path, and the as cast
                // gives a List so the single-branch fallback can assign Branches[0].
                var branch = siteBoundaryCurves.get_Branch(branchPath) as List<GH_Curve>;
                //the same single boundary goes to every connected variant, rather than erroring on every branch but the one that happens to exist
                if (branch == null && siteBoundaryCurves.Branches.Count == 1)
                    branch = siteBoundaryCurves.Branches[0];
                if (branch == null && !siteBoundaryCurves.IsEmpty)
                {
                    //null only when a tree with branches was connected but not to this one, connecting nothing at all is reported above
                    parent.Errors.Add(($"No curves found for path {branchPath}, check the input tree structure", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                // If the tree is connected but empty, branch is still null here, so an empty list
                // reaches the helper. Both wrapper entries and their values may be null, and both
                // are filtered out.
                var closedCurves = (branch ?? new List<GH_Curve>())
                    .Select(ghCurve => ghCurve?.Value)
                    .Where(curve => curve != null)
                    .ToList();

                // Uses the open Rhino document's absolute tolerance, or 0.001 when no document is
                // active.
                double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                int skipped = 0;
                var siteBoundary = SiteBoundaryHelper.ToMultiPolygon(closedCurves, tolerance, out skipped);

                // Skipped curves only warn, so the remaining curves are still uploaded.
                if (skipped > 0)
                    parent.Errors.Add(($"Skipped {skipped} curve(s) that could not be closed, site boundaries must be closed curves", GH_RuntimeMessageLevel.Warning));

                return new List<VariantDataWrapper>()
                {
                    new VariantDataWrapper()
                    {
                        VariantData = siteBoundary,
                        VariantDataPath = "inputs/site_boundary",
                        VariantDataType = "site_boundary",
                        Weight = 1
                    }
                };
            }

            /// <summary>
            /// The copy starts with an empty tree and a disconnected flag until its own GetData
            /// runs.
            /// </summary>
            public override WorkerInstance Duplicate() => new SiteBoundaryUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = this.Parent as SiteBoundaryUploadComponent;

                var paramIndex = parent.Params.IndexOfInputParam(SiteBoundaryUploadComponent.siteBoundaryName);
                DA.GetDataTree(paramIndex, out siteBoundaryCurves);
                // SourceCount shows whether anything is wired to the input. This tells "not
                // connected" apart from "connected but empty", which the tree alone cannot do.
                curveInputConnected = parent.Params.Input[paramIndex].SourceCount > 0;

                base.GetData(DA, Params);
            }

            /// <summary>
            /// Filled by GetData and read by ConvertToVariantData for every branch path.
            /// </summary>
            private Grasshopper.Kernel.Data.GH_Structure<GH_Curve> siteBoundaryCurves = new Grasshopper.Kernel.Data.GH_Structure<GH_Curve>();
            private bool curveInputConnected = false;
        }
    }
}
