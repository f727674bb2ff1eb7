/*
 * Reads a variant's buildings, input groups, stories and outer wall width from a Finch data
 * package and lays them out as Grasshopper data trees. SolveForPackageAndPath fetches the variant
 * values and hands them to VariantToDataTreeBuildingProperties. That method fills mass, id, name
 * and anchor point in one loop over the buildings, then fills story heights in a separate loop
 * over the stories. AnchorPointFor matches each building to an input group. Outputs are looked up
 * by the same static name strings that RegisterOutputParams registers, so a renamed string must
 * change in both places.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace Finch.GrasshopperComponents
{
    public class BuildingComponent : FinchDataPackageReciever
    {
        public override Guid ComponentGuid => new("07DD3914-C1ED-409A-9B52-8D6321503E07");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.building.png");

        /// <summary>
        /// Lists every variant key that SolveForPackageAndPath reads, including the outer wall
        /// width key taken from FinchComponent; keep it in step when a read is added or removed.
        /// </summary>
        public override List<string> VariantData => new List<string> { groupsPath, buildingsPath, storiesPath, FinchComponent.outerWallWidthsPath };

        protected override string ComponentHelp =>
            "Building Mass, Building Id, Building Name and Anchor Point share one branch per variant, {X}, " +
            "with one item per building in it. They are filled in the same pass, so item i of each always " +
            "describes the same building, and a building whose mesh cannot be built still takes its slot as " +
            "a null rather than shifting the ones after it." +
            "<br/><br/>" +
            "Story Height branches differently: one branch per building, {X;Building}, holding that " +
            "building's story heights from the bottom up. Do not expect it to line up with the four outputs above." +
            "<br/><br/>" +
            "Outer Wall Width is a single value for the whole variant, defaulting to 350mm when the variant " +
            "has none set. Anchor Point is the origin the building's interior geometry is placed against; " +
            "feed it to Building Transform to move or rotate the building." +
            "<br/><br/>" +
            "If the outputs are empty the variant has not been generated yet. Generate it in Finch first.";

        public BuildingComponent() : base("Building", "Building",
            "The buildings in a variant: mass, name, id, anchor point and story heights", "Finch", FinchCategories.Hierarchy.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(buildingMassName, "BM", "Building mass mesh, one per building", GH_ParamAccess.tree);
            pManager.AddTextParameter(buildingIdsName, "ID", "Finch id of the building, feed to Building Transform or Building Story Height Assign", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(buildingAnchorPointName, "AP", "Anchor point for the interior geometry of the building", GH_ParamAccess.tree);
            pManager.AddTextParameter(buildingNameName, "N", "Name of the building", GH_ParamAccess.tree);
            pManager.AddNumberParameter(storyHeightsName, "SH", "Height in mm of each story, one value per story, branched by building", GH_ParamAccess.tree);
            // Item access, unlike the tree outputs above, because the width is one number per
            // package rather than one per building.
            pManager.AddNumberParameter(buildingOuterWallWidthName, "OWW", "Outer wall width in mm for the whole variant, 350 when unset", GH_ParamAccess.item);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            var variantData = finchDataPackage.VariantData;
            // With no variant data the method returns before any output is set, and no message is
            // shown.
            if (variantData == null) return;

            // Buildings are the only required value; groups and stories below may be null and are
            // handled further down.
            var buildings = GrasshopperHelper.GetVariantValue<List<Building>>(variantData, buildingsPath);
            if (buildings == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No {buildingsPath} in this variant, nothing to show. Generate the variant in Finch first.");
                return;
            }

            // Falls back to 350 when the key is missing, holds null, or holds something other than
            // a boxed double, such as a boxed int.
            var outerWallWidth = 350.0;
            if (variantData.ContainsKey(FinchComponent.outerWallWidthsPath) && variantData[FinchComponent.outerWallWidthsPath]?.Value is double width)
            {
                outerWallWidth = width;
            }

            var groups = GrasshopperHelper.GetVariantValue<List<InputGroup>>(variantData, groupsPath);
            var stories = GrasshopperHelper.GetVariantValue<List<Story>>(variantData, storiesPath);
            var trees = VariantToDataTreeBuildingProperties(buildings, stories, groups, path);

            // Each output index is found by name, so the order of these calls does not matter.
            DA.SetDataTree(Params.IndexOfOutputParam(buildingIdsName), trees.BuildingIds);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingMassName), trees.BuildingMass);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingAnchorPointName), trees.AnchorPoint);
            DA.SetDataTree(Params.IndexOfOutputParam(buildingNameName), trees.BuildingName);
            DA.SetDataTree(Params.IndexOfOutputParam(storyHeightsName), trees.StoryHeight);
            DA.SetData(Params.IndexOfOutputParam(buildingOuterWallWidthName), outerWallWidth);
        }

        /// <summary>
        /// Builds all five trees at once; buildings and stories take their branch paths from their
        /// own ids and the incoming package path.
        /// </summary>
        private BuildingPropertyTrees VariantToDataTreeBuildingProperties(List<Building> buildingData, List<Story> storyData, List<InputGroup> groupData, GH_Path path)
        {
            var trees = new BuildingPropertyTrees();
            for (int i = 0; i < buildingData.Count; i++)
            {
                var building = buildingData[i];
                // The path comes from the building id combined with the package path's indices,
                // and CullElement drops its last index.
                var buildingPath = GrasshopperHelper.GetPathFromId(building.Id, path.Indices);
                buildingPath = buildingPath.CullElement();
                // The conversion result is added unconditionally, so slot i stays reserved for
                // building i even when the result is null.
                trees.BuildingMass.Add(GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(building.Mesh), buildingPath);
                trees.BuildingName.Add(building.Name, buildingPath);
                trees.BuildingIds.Add(building.Id, buildingPath);
                // The loop index is passed so that AnchorPointFor can fall back to matching groups
                // by position.
                trees.AnchorPoint.Add(AnchorPointFor(building, groupData, i), buildingPath);
            }

            // Without stories only the story height tree stays empty; the four building trees are
            // already filled.
            if (storyData == null) return trees;

            // OrderBy is stable and keys on the id's sort index, so each story branch is filled in
            // that order no matter how the variant lists stories.
            foreach (var story in storyData.OrderBy(s => GrasshopperHelper.GetSortIndexFromId(s.Id)))
            {
                var storyPath = GrasshopperHelper.GetPathFromId(story.Id, path.Indices);
                storyPath = storyPath.CullElement();
                trees.StoryHeight.Add(story.Height, storyPath);
            }
            return trees;
        }

        /// <summary>
        /// Returns null when there are no groups, no matching group, or a group without a location,
        /// so that building's anchor slot holds null.
        /// </summary>
        private static BuildingPositionType AnchorPointFor(Building building, List<InputGroup> groupData, int buildingIndex)
        {
            if (groupData == null) return null;

            // With a group id, the group is found by id, and Find gives null on no match. Without
            // one, the group is taken by position; for example, building 2 with only two groups
            // gets null from ElementAtOrDefault.
            var group = building.InputGroupId != null
                ? groupData.Find(g => g.Id == building.InputGroupId)
                : groupData.ElementAtOrDefault(buildingIndex);
            if (group?.Location == null) return null;

            var location = RhinoHelper.ConvertFinchPointToRhinoPoint(group.Location);
            // The same converted point is used as both Location and InteriorAnchorPoint.
            return new BuildingPositionType(new BuildingPosition
            {
                Location = location,
                Direction = RhinoHelper.ConvertFinchVectorToRhinoVector(group.Direction),
                GroupId = group.Id,
                InteriorAnchorPoint = location
            });
        }

        /// <summary>
        /// These display names double as the keys for registering outputs and for finding their
        /// indices in SolveForPackageAndPath.
        /// </summary>
        private static readonly string buildingIdsName = "Building Id";
        private static readonly string buildingMassName = "Building Mass";
        private static readonly string buildingNameName = "Building Name";
        private static readonly string storyHeightsName = "Story Height";
        private static readonly string buildingAnchorPointName = "Anchor Point";
        private static readonly string buildingOuterWallWidthName = "Outer Wall Width";
        /// <summary>
        /// Variant data keys; buildings and stories are read from outputs, groups from inputs.
        /// </summary>
        private static readonly string groupsPath = "inputs/groups";
        private static readonly string buildingsPath = "outputs/buildings";
        private static readonly string storiesPath = "outputs/stories";

        /// <summary>
        /// One tree per tree-access output; the outer wall width is set directly and has no tree
        /// here.
        /// </summary>
        private class BuildingPropertyTrees
        {
            public DataTree<object> BuildingMass = new DataTree<object>();
            public DataTree<object> BuildingIds = new DataTree<object>();
            public DataTree<object> AnchorPoint = new DataTree<object>();
            public DataTree<object> BuildingName = new DataTree<object>();
            public DataTree<object> StoryHeight = new DataTree<object>();
        }
    }
}
