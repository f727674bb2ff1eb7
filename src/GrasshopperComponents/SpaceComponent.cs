/*
 * Reads the spaces and stories lists from a Finch data package and turns every space into one item
 * in each of eight parallel Grasshopper data trees, branched by the unit the space belongs to.
 * SolveForPackageAndPath fetches the two variant entries and hands them to
 * ConvertVariantDataToTree, which walks the spaces once and appends to all trees at the same path,
 * so item i lines up across outputs. The nia flag picks between Gross and Net. It is persisted
 * through Write and Read and flipped from the context menu. It decides which polygon builds the
 * surface and which exclusion flag is reported.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Finch.GrasshopperComponents
{
    public class SpaceComponent : FinchDataPackageReciever
    {
        private static readonly string surface2dName = "Surface";
        private static readonly string heightName = "Height";
        private static readonly string colorName = "Color";
        private static readonly string spaceTypeName = "Space Type";
        private static readonly string excludeName = "Exclude";
        private static readonly string holeName = "Hole";
        private static readonly string verticalName = "Vertical";
        private static readonly string spaceIdName = "Space Id";

        public static readonly string connectionPath = "outputs/spaces";
        /// <summary>
        /// Both entries are needed because a space's height comes from the story it sits on.
        /// </summary>
        public override List<string> VariantData => new List<string>{connectionPath, StoryComponent.connectionPath};

        protected override string ComponentHelp => $"Branched by the unit the space belongs to, {FinchDataPackageReciever.unitStructureDescription}. Unlike the Unit component, a branch here holds <i>several</i> items, one per space in that unit, so do not assume one item per branch. Every output is filled in the same pass, so item i of each output describes the same space.<br/><br/>Space Id is what Space Type Assign keys on. Ids are prefixed with the variant id; Space Type Assign strips the prefix itself, so pass the output through unchanged.<br/><br/>Right-click to switch between Gross and Net; the component label shows which is active. This changes the geometry the Surface output is drawn from, and it also changes what Exclude means: Gross reports whether the space type is excluded from GFA, Net whether it is excluded from NIA.<br/><br/>If the outputs are empty, generate the variant in Finch first.";
        /// <summary>
        /// False means Gross. The value is saved in the file under the key "Nia".
        /// </summary>
        private bool nia = false;

        public SpaceComponent() : base("Space", "Space", "The spaces inside every unit: geometry, space type, colour and slab flags", "Finch", FinchCategories.Hierarchy.ToString()) {
            // Sets the label at construction so a fresh component shows "Gross" before any file is
            // read.
            this.SetNiaGfaMessage();
        }

        public override Guid ComponentGuid => new Guid("6DBCAFBF-BFC1-42AE-9271-E4FD7CAF866B");
        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.space.png");

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            // Both items call NiaClicked, which inverts nia instead of setting it, so each item
            // switches the mode. The check marks only reflect the current value.
            GH_DocumentObject.Menu_AppendItem(menu, "Gross", NiaClicked, true, !(nia));
            GH_DocumentObject.Menu_AppendItem(menu, "Net", NiaClicked, true, nia);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        private void SetNiaGfaMessage() {
            Message = nia ? "Net" : "Gross";
            // Redraws the canvas so the new label appears without waiting for a solve.
            base.OnDisplayExpired(true);
        }

        private void NiaClicked(object sender, EventArgs e) {
            nia = !nia;
            SetNiaGfaMessage();
            // Recomputes the solution so the outputs switch polygon and exclusion flag right away.
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("Nia", nia);
            return base.Write(writer);
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGetBoolean leaves nia untouched when a file has no "Nia" key, so such files open
            // in Gross. The label is refreshed after the read so it matches the loaded mode.
            reader.TryGetBoolean("Nia", ref nia);
            SetNiaGfaMessage();
            return base.Read(reader);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(surface2dName, "2D", $"Space floor surface, one per space {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddNumberParameter(heightName, "H", $"Height in mm of the story this space sits on {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddColourParameter(colorName, "C", $"Display colour of the space type {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceTypeName, "ST", $"Name of the space type, or Undefined {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddTextParameter(excludeName, "GX", $"True when the space type is excluded from the area figure: GFA in Gross mode, NIA in Net mode {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(holeName, "CH", $"True when the space cuts a hole through the slab below it {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(verticalName, "V", $"True when the space is vertical transportation, a stair or a lift {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceIdName, "SI", $"Finch id of the space, prefixed with the variant id. Feed to Space Type Assign {unitStructureDescription}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // With no spaces entry, or a null one, the method returns before any output is set for
            // this package.
            if(!finchDataPackage.VariantData.ContainsKey(connectionPath)) return;
            var project = finchDataPackage.Project;
            var connection = finchDataPackage.VariantData[connectionPath];
            if(connection == null) return;
            // This lookup is not guarded like the spaces one, so it relies on a stories entry
            // being present whenever spaces are.
            var storyConnection = finchDataPackage.VariantData[StoryComponent.connectionPath];

            // The argument passed is !nia, so Gross builds from bounds polygons and reports GFA
            // exclusion, while Net uses the plain polygon and NIA exclusion.
            var trees = ConvertVariantDataToTree(finchDataPackage.Variant.Id, connection, storyConnection, project, path.Indices, !nia);

            // Each index is looked up by parameter name, so these calls need not follow the
            // registration order.
            DA.SetDataTree(Params.IndexOfOutputParam(surface2dName), trees.Spaces2d);
            DA.SetDataTree(Params.IndexOfOutputParam(colorName), trees.Color);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypeName), trees.SpaceType);
            DA.SetDataTree(Params.IndexOfOutputParam(excludeName), trees.Exclude);
            DA.SetDataTree(Params.IndexOfOutputParam(heightName), trees.Height);
            DA.SetDataTree(Params.IndexOfOutputParam(holeName), trees.SlabCut);
            DA.SetDataTree(Params.IndexOfOutputParam(verticalName), trees.VerticalTransport);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceIdName), trees.SpaceId);
        }


        /// <summary>
        /// Holds one tree per output. ConvertVariantDataToTree adds exactly one item per space to
        /// each tree under the same path, and this keeps them parallel.
        /// </summary>
        private class SpaceDataTrees
        {
            public DataTree<object> Spaces2d = new DataTree<object>();
            public DataTree<object> Height = new DataTree<object>();
            public DataTree<object> Color = new DataTree<object>();
            public DataTree<object> SpaceType = new DataTree<object>();
            public DataTree<object> Exclude = new DataTree<object>();
            public DataTree<object> SlabCut = new DataTree<object>();
            public DataTree<object> VerticalTransport = new DataTree<object>();
            public DataTree<object> SpaceId = new DataTree<object>();
        }

        /// <summary>
        /// Builds a story-height lookup first. It then makes one pass over the spaces, adding a
        /// surface, height, prefixed id and five space-type values for each. Every branch covers a
        /// value that cannot be found with a placeholder: a null height, or white, "Undefined" and
        /// false flags. This way no tree falls out of step with the others.
        /// </summary>
        private static SpaceDataTrees ConvertVariantDataToTree(string variantId, VariantData variantData, VariantData storyData, Project project, int[] dataPath, bool boundsPolygons)
        {
            var spaceDataTree = new SpaceDataTrees();

            var stories = storyData.Value as List<Story>;
            // Keyed by story id for lookup per space. ToDictionary throws if two stories share an
            // id.
            var storyHeightDict = stories.ToDictionary(story => story.Id, story => story.Height);

            foreach (Space space in ((List<Space>)variantData.Value))
            {
                // The branch comes from the unit id combined with the incoming path indices, so
                // spaces of the same unit share a branch.
                var path = GrasshopperHelper.GetPathFromId(space.UnitId, dataPath);
                // GetStoryId throws for an id with fewer than three dash-separated parts, which
                // stops the whole conversion rather than skipping that space.
                var storyId = GetStoryId(space.Id);

                var spaceBrep = GrasshopperHelper.CreateBrep(space.Polygon, space.Id);
                // In Gross mode the brep built from Polygon is replaced by one from BoundsPolygon.
                // Only one brep is added per space either way.
                if(boundsPolygons) spaceBrep = GrasshopperHelper.CreateBrep(space.BoundsPolygon, space.Id);
                spaceDataTree.Spaces2d.Add(spaceBrep, path);

                if(storyHeightDict.ContainsKey(storyId)) {
                    spaceDataTree.Height.Add(storyHeightDict[storyId], path);
                } else {
                    // A null keeps the Height tree the same length as the others when the story is
                    // not in the list.
                    spaceDataTree.Height.Add(null, path);
                }

                // For example, variant "v1" and space "a-b-c" give "v1_a-b-c".
                spaceDataTree.SpaceId.Add($"{variantId}_{space.Id}", path);

                SpaceType spaceType = null;
                // A null or empty id skips the search. Find returns null when no space type
                // matches, and both cases fall through to the defaults below.
                if(space.SpaceTypeId != null && space.SpaceTypeId != "") {
                    spaceType = project.SpaceTypes.Find(x => x.Id == space.SpaceTypeId);
                }

                if(spaceType != null) {
                    spaceDataTree.Color.Add(spaceType.Color, path);
                    spaceDataTree.SpaceType.Add(spaceType.DisplayName, path);
                    // The flag follows the same Gross/Net choice as the surface: GfaExclude for
                    // bounds polygons, NiaExclude otherwise.
                    if(boundsPolygons) spaceDataTree.Exclude.Add(spaceType.GfaExclude, path); else spaceDataTree.Exclude.Add(spaceType.NiaExclude, path);
                    spaceDataTree.SlabCut.Add(spaceType.SlabCut, path);
                    spaceDataTree.VerticalTransport.Add(spaceType.VerticalTransportation, path);
                }
                else {
                    // Defaults are added so every tree still gains one item for a space without a
                    // known type.
                    spaceDataTree.Color.Add(System.Drawing.Color.White, path);
                    spaceDataTree.SpaceType.Add("Undefined", path);
                    spaceDataTree.Exclude.Add(false, path);
                    spaceDataTree.SlabCut.Add(false, path);
                    spaceDataTree.VerticalTransport.Add(false, path);
                }
            }

            return spaceDataTree;
        }

        /// <summary>
        /// Keeps the first two dash-separated parts of a space id. For example, "s1-02-k7" splits
        /// into three parts and gives "s1-02". An id like "s1-02" has only two parts and throws.
        /// </summary>
        private static string GetStoryId(string id)
        {
            string[] parts = id.Split('-');
            if (parts.Length > 2) return parts[0] + "-" + parts[1];
            else throw new ArgumentException("Cant get storyId from Id" + id);
        }
    }
}
