/*
 * Reads the custom geometry package a variant stores under the shared key, finds the centerline
 * group inside it, and converts that group's items to Rhino geometry. The geometry goes on the
 * output branch of the package's path. When the key is missing or no centerline group is found,
 * this path gets no output.
 */
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Finch.GrasshopperComponents
{
	public class CenterlineComponent : FinchDataPackageReciever
	{
        /// <summary>
        /// Used both to register the output and to find its index when the tree is set.
        /// </summary>
        private static readonly string centerlinesName = "Centerline";

        // centerlines are stored under the same key as the custom geometry
        private static readonly string connectionPath = CustomGeometryComponent.connectionPath;

        public override Guid ComponentGuid => new Guid("0A24ABC8-B958-47BD-BDC5-956DA169A8A6");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.centerline.png");

        /// <summary>
        /// Asks the data package for the custom geometry key, since centerlines have no key of
        /// their own.
        /// </summary>
        public override List<string> VariantData => new List<string>() { connectionPath };

        protected override string ComponentHelp => @"Centerlines are free geometry stored alongside the variant, not something Finch generates. They come back on the branch of the variant they belong to, exactly as they were uploaded.<br/><br/>Use Centerline Upload to write them back. In Rhino they live on the Finch::Centerlines layer.";

        public CenterlineComponent() : base(
            "Centerline",
            "Centerline",
            "Reads the centerline geometry stored on a variant",
            "Finch",
            FinchCategories.Geometry.ToString())
		{
		}

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(centerlinesName, "CL", "Centerline geometry stored on the variant, branched by variant", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath)) return;

            GeometryGroup customGeometries = finchDataPackage.VariantData[connectionPath].Value as GeometryGroup;

            GeometryGroup centerlines = GrasshopperHelper.FindGeometryGroup(LayerHelper.centerlineGeometryGroupName, customGeometries);
            // The lookup handing back the root group itself is taken to mean that no centerline
            // group exists.
            if (centerlines == customGeometries) return; // nothing stored on this variant

            DataTree<object> centerlineTree = new DataTree<object>();
            List<object> centerlineGeometries = RhinoHelper.ConvertFinchGeometryToRhinoGeometries(centerlines.items.ToList(), false);
            // Every centerline item goes on the package's path, so each variant keeps its own
            // branch.
            centerlineTree.AddRange(centerlineGeometries, path);

            DA.SetDataTree(Params.IndexOfOutputParam(centerlinesName), centerlineTree);
        }
    }
}
