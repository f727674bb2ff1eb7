/*
 * Reads the gridline group from the custom geometry stored on each variant and outputs its items
 * converted to Rhino geometry, on the variant's own branch. A variant without stored data at the
 * path, or without a gridline group, leaves the output unset for that call.
 */
using Finch.GrasshopperComponents.CustomGeometry;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace Finch.GrasshopperComponents
{
    public class GridlinesComponent : FinchDataPackageReciever
    {
        public override Guid ComponentGuid => new Guid("4045E0D8-3FF9-4378-A36C-CE1679E6F8AD");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.gridlines.png");
            }

        }


        private static readonly string gridLinesName = "Grid Lines";

        /// <summary>
        /// The data path is shared with CustomGeometryComponent, so both components read the same
        /// stored value.
        /// </summary>
        private static readonly string connectionPath = CustomGeometryComponent.connectionPath;
        public override List<string> VariantData => new List<string> { connectionPath };


        protected override string ComponentHelp => "Gridlines are free reference geometry stored alongside the variant, not something Finch generates. They come back on the branch of the variant they belong to, exactly as they were uploaded.<br/><br/>Use Grid Lines Upload to write them back. In Rhino they live on the Finch::Gridlines layer.";


        public GridlinesComponent() : base("Gridlines", "Gridlines", "Reads the gridline geometry stored on a variant", "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(gridLinesName, "GL", "Gridline geometry stored on the variant, branched by variant", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath))
                return;
            var customGeometries = finchDataPackage.VariantData[connectionPath].Value as Finch.Api.Geometry.GeometryGroup;
            
            // The group is looked up by the same LayerHelper name that the gridlines upload worker
            // writes under.
            var grid = GrasshopperHelper.FindGeometryGroup(LayerHelper.gridLinesGeometryGroupName, customGeometries);
            //If it can not find the geometry group it will return the customGeometries
            if (grid == customGeometries)
                return;
            
            // A new tree is filled for only this variant's path and then set as the whole output.
            var dataTree = new DataTree<object>();
            var geometry = RhinoHelper.ConvertFinchGeometryToRhinoGeometries(grid.items.ToList(), false);
            dataTree.AddRange(geometry, path);

            DA.SetDataTree(Params.IndexOfOutputParam(gridLinesName), dataTree);
        }
    }
}
