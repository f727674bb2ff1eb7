/*
 * Builds one slab mesh per story of a generated variant and outputs them as a tree branched by
 * story. SolveForPackageAndPath checks that the stories are present and are a List of Story, then
 * passes them to GetFloorMeshes. GetFloorMeshes converts each story's interior polygon through
 * RhinoHelper. If any check fails, the output is left unset.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;

namespace Finch.GrasshopperComponents
{
    public class SlabsComponent : FinchDataPackageReciever
    {
        protected override string ComponentHelp => $"One branch per story, {storyStructureDescription}. Holes are already cut where spaces are marked as cutting through the slab, so a stair or lift void appears in the mesh rather than having to be subtracted here.<br/><br/>If the output is empty, generate the variant in Finch first.";

        public SlabsComponent()
          : base("Slabs", "Slabs", "The floor slab mesh of each story in a variant", "Finch", FinchCategories.Geometry.ToString())
        {
        }

        public override Guid ComponentGuid => new Guid("B125F9CD-0E36-4992-AE57-F5A42FDB6359");

        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.slabs.png");

        public override List<string> VariantData => new List<string>()
        {
            connectionStories,
        };

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(slabsMeshName, "SM", $"Floor slab mesh, one per story, with holes already cut {storyStructureDescription}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // A null package or null variant data skips the whole solve silently, with no message.
            if (finchDataPackage != null && finchDataPackage.VariantData != null)
            {
                if (!finchDataPackage.VariantData.ContainsKey(connectionStories))
                {
                    return;
                }
                var variantDataStories = finchDataPackage.VariantData[connectionStories];
                // The type pattern both checks for null and casts, so a value of any other type is
                // ignored instead of throwing.
                if(variantDataStories != null && variantDataStories.Value is List<Story> stories)
                {
                    var floorMeshTree = GetFloorMeshes(stories, path);
                    DA.SetDataTree(Params.IndexOfOutputParam(slabsMeshName), floorMeshTree);
                }
            }
        }

        private Grasshopper.DataTree<object> GetFloorMeshes(List<Story> stories, GH_Path path)
        {
            var output = new Grasshopper.DataTree<object>();

            foreach (var story in stories)
            {
                // The second argument is 500 mm converted by UnitHelper into the model's units.
                // The interior polygon is passed through an as cast, so a non-Polygon arrives as
                // null.
                var mesh = RhinoHelper.PolygonToSlab(story.InteriorPolygon as Api.Geometry.Polygon, UnitHelper.GetMmValueInRhinoUnits(500));

                // Each story gets a branch built from its id and the incoming path indices.
                // Stories with different ids end up in separate branches.
                output.Add(mesh, GrasshopperHelper.GetPathFromId(story.Id, path.Indices));
            }

            return output;
        }

        private static readonly string slabsMeshName = "Slabs Meshes";

        private static readonly string connectionStories = "outputs/stories";
    }
}
