/*
 * Turns building ids and story heights into story height uploads, one pass per Finch data branch.
 * GetData reads both input trees into fields. ConvertToVariantData only goes on to
 * CreateStoryHeights when the branch has ids. For each id, CreateStoryHeights finds the building
 * in the package's variant data and measures its mesh height with GetBuildingHeight. It repeats
 * the last story height until the building is covered, groups story ids by height, and emits one
 * wrapper per distinct height. Zero-height stories are sent with a null height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace Finch.GrasshopperComponents
{
    public class BuildingStoryHeightAssignComponent : FinchUploader
    {
        public override Guid ComponentGuid => new("B4BDE0A2-73E1-4695-A0B4-75DAD120312E");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.building_story_height_assign.png");

        public static readonly string buildingIdName = "Building Id";
        public static readonly string storyHeightName = "Story Height";

        protected override string ComponentHelp =>
            "One pass per Finch Data branch. Story Height is read at that same branch path, and " +
            "a Story Height tree with exactly one branch is used for every variant." +
            "<br/><br/>" +
            "Feed Building Id from the Building component's Id output. Story Height takes one " +
            "number per story, in millimetres, in story order from the bottom up." +
            "<br/><br/>" +
            "Changing story heights changes the input the variant is generated from, so regenerate " +
            "the variant in Finch afterwards to see the result.";

        public BuildingStoryHeightAssignComponent() : base("Building Story Height Assign", "Assign Story Height",
            "Sets the height of each story in a building", "Finch", FinchCategories.Hierarchy.ToString())
        {
            // The worker does the conversion; Duplicate builds new ones from the same parent.
            BaseWorker = new BuildingStoryHeightAssignWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Both inputs are trees and are read by name in GetData, so their position relative to
            // the base inputs does not matter.
            pManager.AddTextParameter(buildingIdName, "ID", "Building ids from the Building component", GH_ParamAccess.tree);
            pManager.AddNumberParameter(storyHeightName, "SH", "Height in mm, one value per story from the bottom up. A single branch is used for every connected variant", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }

        public class BuildingStoryHeightAssignWorker : FinchUploaderWorker
        {
            GH_Structure<GH_String> buildingIds = new();
            GH_Structure<GH_Number> storyHeights = new();

            public BuildingStoryHeightAssignWorker(GH_Component parent) : base(parent) { }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var packageVariantData = new List<VariantDataWrapper>();
                // Unlike story heights, ids get no single-branch fallback, so a branch path
                // without ids uploads nothing.
                if (buildingIds.get_Branch(branchPath) is List<GH_String> buildingIdBranch && buildingIdBranch.Count > 0)
                {
                    GrasshopperHelper.Debug("UploadBuilding Component: Upload Story Heights");
                    packageVariantData.AddRange(CreateStoryHeights(branchPath));
                }
                return packageVariantData;
            }

            public override GrasshopperAsyncComponent.WorkerInstance Duplicate() => new BuildingStoryHeightAssignWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var thisComponent = Parent as BuildingStoryHeightAssignComponent;
                DA.GetDataTree(thisComponent.Params.IndexOfInputParam(buildingIdName), out buildingIds);
                DA.GetDataTree(thisComponent.Params.IndexOfInputParam(storyHeightName), out storyHeights);
                base.GetData(DA, Params);
            }

            private static readonly string StoryHeightDataPath = "inputs/story_height";

            private List<VariantDataWrapper> CreateStoryHeights(GH_Path path)
            {
                var packageVariantData = new List<VariantDataWrapper>();
                var buildingIdBranch = buildingIds.get_Branch(path) as List<GH_String>;
                // Takes the first item of the package branch at this path; if that item is not a
                // FinchDataPackageType the method returns an empty list.
                var finchDataPackageType = finchDataPackages.get_Branch(path)[0] as FinchDataPackageType;
                if (finchDataPackageType == null)
                {
                    GrasshopperHelper.Debug($"FinchDataPackage not found for path {path}");
                    return packageVariantData;
                }

                List<Building> buildingsData = null;
                // Same key the Building component reads; with no buildings the list is empty, so
                // every id keeps a height of -1 and its stories are not extended.
                if (finchDataPackageType.Value.VariantData.ContainsKey("outputs/buildings"))
                {
                    buildingsData = finchDataPackageType.Value.VariantData["outputs/buildings"].Value as List<Building>;
                }
                if (buildingsData == null) buildingsData = new List<Building>();

                foreach (var id in buildingIdBranch)
                {
                    // Ids that are not integer text are skipped; the lookup below compares the
                    // original string.
                    var isInt = int.TryParse(id.Value, out int idNumber);
                    if (!isInt)
                    {
                        GrasshopperHelper.Debug($"UploadBuilding failed to parse {id} as integer");
                        continue;
                    }

                    Building building = null;
                    // The scan does not stop at a match, so if several buildings share the id the
                    // last one wins.
                    foreach (var buildingData in buildingsData)
                    {
                        if (buildingData.Id == id.Value)
                        {
                            building = buildingData;
                        }
                    }

                    // -1 means the height is unknown; any positive story sum already exceeds it,
                    // so no stories are added.
                    var buildingHeight = -1.0;
                    if (building != null)
                    {
                        buildingHeight = GetBuildingHeight(building);
                    }

                    // The height branch is chosen again for every id; a tree with exactly one
                    // branch serves every id and every variant path.
                    var storyHeightBranch = storyHeights.get_Branch(path) as List<GH_Number>;
                    if (storyHeightBranch == null && storyHeights.Branches.Count == 1)
                    {
                        storyHeightBranch = storyHeights.get_Branch(storyHeights.Paths[0]) as List<GH_Number>;
                    }
                    else if (storyHeightBranch == null || storyHeightBranch.Count == 0)
                    {
                        GrasshopperHelper.Debug($"No stories found for path{path}");
                        continue;
                    }
                    // Catches the case where the single branch taken above is empty.
                    if (storyHeightBranch == null || storyHeightBranch.Count == 0) continue;
                    // Copied so that the stories appended below do not grow the input tree's
                    // branch, which is shared across ids and passes.
                    storyHeightBranch = new List<GH_Number>(storyHeightBranch);

                    // Example: heights 3000 and 3500 on a 12000-tall building sum to 6500; adding
                    // 3500 twice gives 13500, so the list becomes 3000, 3500, 3500, 3500. The
                    // positive check on the last height keeps the loop finite.
                    var storyHeight = 0.0;
                    foreach (var height in storyHeightBranch)
                    {
                        storyHeight += height.Value;
                    }
                    var lastStoryHeight = storyHeightBranch.Last().Value;
                    while (lastStoryHeight > 0 && storyHeight < buildingHeight) // extend the story heights to the building height
                    {
                        storyHeightBranch.Add(new GH_Number(lastStoryHeight));
                        storyHeight += lastStoryHeight;
                    }

                    // Build the story height payloads, grouped by the story height value
                    Dictionary<double, List<string>> storyHeightsGrouped = new Dictionary<double, List<string>>();
                    var storyCount = 0;
                    // The counter advances for every entry, including skipped ones, so each story
                    // id keeps its position. For example, heights 3000, 0, 3000 put positions 0
                    // and 2 under 3000 and position 1 under 0.
                    foreach (var height in storyHeightBranch)
                    {
                        // Invalid or negative heights are left out of every group, so those
                        // stories are not sent.
                        if (height.IsValid && height.Value >= 0)
                        {
                            var key = height.Value;
                            if (!storyHeightsGrouped.ContainsKey(key)) storyHeightsGrouped.Add(key, new List<string>());
                            storyHeightsGrouped[key].Add($"{id}-{storyCount}");
                        }
                        storyCount++;
                    }

                    var packageData = new List<VariantDataWrapper>();
                    // One wrapper per distinct height, so stories of equal height go up together
                    // in one payload.
                    foreach (var key in storyHeightsGrouped.Keys)
                    {
                        var payload = new StoryHeightPayLoad
                        {
                            Height = key,
                            StoryIds = storyHeightsGrouped[key]
                        };

                        // Negative heights were filtered out above, so only zero-height stories
                        // reach this branch.
                        if (key <= 0) // disable these stories from the tower
                        {
                            payload.Height = null;
                        }

                        var variantData = new VariantDataWrapper
                        {
                            VariantData = payload,
                            VariantDataPath = StoryHeightDataPath,
                            VariantDataType = uploadStoryHeightDataType,
                            Weight = storyHeightsGrouped[key].Count
                        };
                        packageData.Add(variantData);
                    }
                    packageVariantData.AddRange(packageData);
                }

                return packageVariantData;
            }

            /// <summary>
            /// Measures the building as the Z extent of its mesh bounding box; a mesh from 0 to
            /// 12000 gives 12000.
            /// </summary>
            private double GetBuildingHeight(Building building)
            {
                var geomObj = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(building.Mesh, false);
                var buildingMesh = geomObj as Rhino.Geometry.Mesh;
                if (buildingMesh == null) return -1.0; // no mass to measure, as for a building not found
                var bbox = buildingMesh.GetBoundingBox(true);
                var maxHeight = bbox.Max.Z;
                var minHeight = bbox.Min.Z;
                return maxHeight - minHeight;
            }
        }
    }
}
