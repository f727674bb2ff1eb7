/*
 * Reads the geometry group a variant stores under "inputs/context" and flattens its nested groups
 * into three parallel output trees: geometry, layer path and colour.
 * GeometryGroupToRhinoGeometries walks the groups recursively and builds a slash-joined layer name
 * from the group names along the way. It puts every converted item, together with its layer and
 * its group's colour, on the same branch path. Items held directly in a hidden group are left out,
 * but that group's subgroups are still visited.
 */
using Finch.Api;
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
	public class CustomGeometryComponent : FinchDataPackageReciever
	{
        /// <summary>
        /// Output names, used both to register the outputs and to look up their indices.
        /// </summary>
        private static readonly string geometryName = "Geometry";
        private static readonly string layerName = "Layer";
        private static readonly string colorName = "Color";

        // the key the free geometry is stored under on the variant; the Centerline component reads it too
        public static readonly string connectionPath = "inputs/context";

        // groups stored alongside the custom geometry that are not handed out by this component
        public static readonly string[] hiddenLayers = new string[]
        {
            "custom geometry/centerline",
            "custom geometry/stairwell_attractor_point",
            "custom geometry/grid_lines"
        };

        public override Guid ComponentGuid => new Guid("ff03f866-5905-4097-870c-86bcee937527");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.custom_geometry.png");

        public override List<string> VariantData => new List<string>() { connectionPath };

        protected override string ComponentHelp => @"Custom geometry is anything stored alongside the variant that Finch does not generate itself. Geometry, Layer and Color line up item for item, so item i of each output describes the same object.<br/><br/>Use Custom Geometry Upload to write it back. In Rhino it lives under the Finch::CustomGeometry layer.";


        public CustomGeometryComponent() : base(
            "Custom Geometry",
            "Custom Geometry",
            "Reads the free geometry stored on a variant, with its layer name and colour",
            "Finch",
            FinchCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(geometryName, "G", "The stored geometry", GH_ParamAccess.tree);
            pManager.AddTextParameter(layerName, "L", "Layer name the object is stored under, one per object", GH_ParamAccess.tree);
            pManager.AddColourParameter(colorName, "C", "Display colour, one per object", GH_ParamAccess.tree);
        }



        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // VariantData[0] is connectionPath, the only key this component requests.
            if (!finchDataPackage.VariantData.ContainsKey(VariantData[0])) return;

            VariantData variantDataContext = finchDataPackage.VariantData[VariantData[0]];
            // The package's path indices become the branch that all three trees are written to.
            CustomGeometryDataTrees dataTrees = ContextVariantToDataTrees(variantDataContext, path.Indices);

            DA.SetDataTree(Params.IndexOfOutputParam(geometryName), dataTrees.Context);
            DA.SetDataTree(Params.IndexOfOutputParam(layerName), dataTrees.Layer);
            DA.SetDataTree(Params.IndexOfOutputParam(colorName), dataTrees.Color);
        }

        /// <summary>
        /// The three trees are always filled together, so item i in each one describes the same
        /// object.
        /// </summary>
        public class CustomGeometryDataTrees
        {
            public DataTree<object> Context = new DataTree<object>();
            public DataTree<object> Layer = new DataTree<object>();
            public DataTree<object> Color = new DataTree<object>();
        }

        public static CustomGeometryDataTrees ContextVariantToDataTrees(VariantData variantDataContext, int[] indices)
        {
            CustomGeometryDataTrees dataTrees = new CustomGeometryDataTrees();

            GeometryGroup customGeometryContext = variantDataContext.Value as GeometryGroup;

            GeometryGroupToRhinoGeometries(customGeometryContext, dataTrees.Context, dataTrees.Layer, dataTrees.Color, indices, "");

            return dataTrees;
        }

        public static void GeometryGroupToRhinoGeometries(GeometryGroup geometryGroup, DataTree<object> contextTree, DataTree<object> layerTree, DataTree<object> colorTree, int[] indices, string layerName)
        {

            // Items whose Type is "group" are treated as subgroups to recurse into; every other
            // item is treated as geometry to convert.
            List<GeometryGroup> subGeometryGroups = geometryGroup.items.Where(finchObject => finchObject.Type == "group").Cast<GeometryGroup>().ToList();
            List<GeometryBase> geometries = geometryGroup.items.Where(finchObject => finchObject.Type != "group").ToList();

            // Nesting does not create new branches, so every item at any depth lands on this one
            // path, and only the layer name keeps the hierarchy.
            GH_Path path = new GH_Path(indices);

            // The root group has no prefix; a child then extends the name, as in "custom geometry"
            // followed by "custom geometry/centerline".
            if (layerName == "") layerName = geometryGroup.Name;
            else layerName = layerName + "/" + geometryGroup.Name;

            foreach (GeometryBase finchGeometry in geometries)
            {
                // geometries directly in a hidden group are skipped, its subgroups are still walked
                if (hiddenLayers.Contains(layerName)) continue;

                object rhinoGeometry = GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(finchGeometry);

                // All three Adds happen together for each item, which keeps the trees aligned; the
                // colour is the group's own, so it is shared by every item in the group.
                contextTree.Add(rhinoGeometry, path);
                layerTree.Add(layerName, path);
                colorTree.Add(geometryGroup.Color, path);
            }

            foreach (GeometryGroup group in subGeometryGroups)
            {
                // The accumulated layer name is passed down, so each level extends its parent's
                // path.
                GeometryGroupToRhinoGeometries(group, contextTree, layerTree, colorTree, indices, layerName);
            }
        }
    }
}
