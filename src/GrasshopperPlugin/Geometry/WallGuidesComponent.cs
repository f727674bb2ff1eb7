/*
 * Turns a variant's wall segments and dividers into Grasshopper data trees, once branched per
 * story and once per unit. SolveForPackageAndPath reads the package's variant data and loads the
 * story and unit lists. It then calls the Convert…ToTree helpers once per scope. Those helpers
 * filter the flat list by StoryId or UnitId and pass each group to an Add…Objects helper, which
 * converts the geometry and fills one branch. Widths are appended in step with the wall geometry,
 * so the width and line trees line up item for item, and the story and unit lists decide which
 * branches exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch;
using Finch.Api;
using Finch.GrasshopperComponents;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Finch.GrasshopperTypes;

namespace GrasshopperPlugin.Geometry
{
    public class WallGuidesComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Output names; SolveForPackageAndPath finds each output's index by these exact strings
        /// through IndexOfOutputParam, so a name here and its registration must stay identical.
        /// </summary>
        private static readonly string wallGuidesStoryName = "Story";
        private static readonly string wallGuidesUnitName = "Unit";
        private static readonly string wallGuidesStoryWidthName = "Story Wall Widths";
        private static readonly string wallGuidesUnitWidthName = "Unit Wall Widths";
        private static readonly string wallGuidesStoryDividersName = "Story Dividers";
        private static readonly string wallGuidesUnitDividersName = "Unit Dividers";

        /// <summary>
        /// Keys into finchDataPackage.VariantData; the VariantData override returns these four, and
        /// every lookup below uses the same constants.
        /// </summary>
        private static readonly string connectionWallSegments = "outputs/wall_segments";
        private static readonly string connectionDividers = "outputs/dividers";
        private static readonly string connectionStories = "outputs/stories";
        private static readonly string connectionUnits = "outputs/units";

        /// <summary>
        /// Grasshopper identifies the component by this id, so changing it makes saved definitions
        /// treat it as a different component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a5a0f4be-b0c4-410e-9028-7c5ece2cb874");

        protected override Bitmap Icon =>
            GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.wall guides.png");

        protected override string ComponentHelp =>
            "Wall guides are the lines Finch generates plans <i>from</i>, before any wall is built. For the resulting built geometry use the Walls component instead." +
            "<br/><br/>" +
            $"The same guides are given twice, at two levels: the Unit outputs are branched {unitStructureDescription}, the Story outputs {storyStructureDescription}. Pick one level; they are not meant to be merged." +
            "<br/><br/>" +
            "Dividers are guides with no thickness. They split space without building a wall, and are what Story Wall Upload calls Separators." +
            "<br/><br/>" +
            "Width is in millimetres and lines up item for item with the guides at the same level." +
            "<br/><br/>" +
            "If the outputs are empty, generate the variant in Finch first.";

        public WallGuidesComponent() : base("Wall Guides", "Wall Guides",
            "The wall guide lines a variant's plans are generated from, with their widths", "Finch",
            FinchCategories.Geometry.ToString())
        {
        }

        /// <summary>
        /// The four keys this component reads from a package: wall segments, dividers, stories and
        /// units.
        /// </summary>
        public override List<string> VariantData =>
            new List<string>
                { connectionWallSegments, connectionDividers, connectionStories, connectionUnits };

        /// <summary>
        /// Outputs are written by looking up their names, so this registration order only sets the
        /// order shown on the component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(wallGuidesUnitName, "U", $"Wall guide lines, branched by unit {unitStructureDescription}",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallGuidesUnitDividersName, "UD", $"Zero-width dividers, branched by unit. Upload these as Separators {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddNumberParameter(wallGuidesUnitWidthName, "UW", $"Width in mm, one per unit wall guide {unitStructureDescription}",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallGuidesStoryName, "S", $"Wall guide lines, branched by story {storyStructureDescription}",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallGuidesStoryDividersName, "SD", $"Zero-width dividers, branched by story. Upload these as Separators {storyStructureDescription}", GH_ParamAccess.tree);
            pManager.AddNumberParameter(wallGuidesStoryWidthName, "SW", $"Width in mm, one per story wall guide {storyStructureDescription}",
                GH_ParamAccess.tree);
        }

        /// <summary>
        /// Runs as two independent blocks, one for walls and one for dividers. An output set is
        /// written only when its key is present and its value is usable; otherwise those outputs
        /// stay unset for this call. The path.Indices prefix goes into every branch path.
        /// </summary>
        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage,
            GH_Path path)
        {
            if (finchDataPackage != null && finchDataPackage.VariantData != null &&
                finchDataPackage.VariantData.ContainsKey(connectionWallSegments))
            {
                // Stories and units only decide which branches exist; a wall whose StoryId or
                // UnitId matches none of them is dropped from that scope's tree.
                List<Story> stories = GetStoryList(finchDataPackage);

                List<Unit> units = GetUnitList(finchDataPackage);

                // The as cast yields null when the stored value is not a List<WallSegment>, and
                // the check below then skips every wall output.
                List<WallSegment> walls =
                    finchDataPackage.VariantData[connectionWallSegments].Value as List<WallSegment>;

                if (walls != null)
                {
                    // The same wall list is converted twice, once per scope; each call builds its
                    // own pair of new trees.
                    var (storyWallSegmentTree, storyWallSegmentWidthTree) =
                        ConvertWallSegmentsToTree(walls, "story", path.Indices, stories, units);
                    var (unitWallSegmentTree, unitWallSegmentWidthTree) =
                        ConvertWallSegmentsToTree(walls, "unit", path.Indices, stories, units);

                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesStoryName), storyWallSegmentTree);
                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesUnitName), unitWallSegmentTree);
                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesStoryWidthName), storyWallSegmentWidthTree);
                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesUnitWidthName), unitWallSegmentWidthTree);
                }
            }

            if (finchDataPackage != null && finchDataPackage.VariantData != null &&
                finchDataPackage.VariantData.ContainsKey(connectionDividers))
            {
                List<Story> stories = GetStoryList(finchDataPackage);

                List<Unit> units = GetUnitList(finchDataPackage);

                // The raw VariantData entry is passed on, and ConvertDividersToTree does the cast
                // to List<Divider>.
                VariantData dividers = finchDataPackage.VariantData[connectionDividers];

                if (dividers != null)
                {
                    DataTree<object> storyDividerTree =
                        ConvertDividersToTree(dividers, "story", path.Indices, stories, units);
                    DataTree<object> unitDividerTree =
                        ConvertDividersToTree(dividers, "unit", path.Indices, stories, units);

                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesStoryDividersName), storyDividerTree);
                    DA.SetDataTree(Params.IndexOfOutputParam(wallGuidesUnitDividersName), unitDividerTree);
                }
            }
        }

        /// <summary>
        /// Starts from an empty list, so a null entry yields no units and therefore no unit
        /// branches; a non-null entry whose Value is not a List&lt;Unit&gt; makes the as cast
        /// return null instead.
        /// </summary>
        private List<Unit> GetUnitList(FinchDataPackage finchDataPackage)
        {
            List<Unit> units = new List<Unit>();

            VariantData unitVariantData = finchDataPackage.VariantData[connectionUnits];
            if (unitVariantData != null)
                units = unitVariantData.Value as List<Unit>;
            return units;
        }

        private List<Story> GetStoryList(FinchDataPackage finchDataPackage)
        {
            List<Story> stories = new List<Story>();

            VariantData storyVariantData = finchDataPackage.VariantData[connectionStories];
            if (storyVariantData != null)
                stories = storyVariantData.Value as List<Story>;
            return stories;
        }

        /// <summary>
        /// Fills one branch of the line tree and the same branch of the width tree. The converter
        /// may return a List&lt;object&gt; or a single object. For a list, the wall's width is
        /// repeated once per piece to keep widths index-aligned: a 200 mm wall that converts to 3
        /// curves adds 3 geometries and 200, 200, 200.
        /// </summary>
        private static void AddWallSegmentObjects(IEnumerable<WallSegment> walls, GH_Path wallSegmentPath,
            ref DataTree<object> wallLines, ref DataTree<object> wallWidths)
        {
            foreach (var wall in walls)
            {
                object wallGeom = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(wall.Segment, false);
                if (wallGeom is List<object>)
                {
                    List<object> wallGeometryList = wallGeom as List<object>;
                    wallLines.AddRange(wallGeometryList, wallSegmentPath);
                    wallWidths.AddRange(Enumerable.Repeat<object>(wall.Geometry.Width, wallGeometryList.Count),
                        wallSegmentPath);
                }
                else
                {
                    wallLines.Add(wallGeom, wallSegmentPath);
                    wallWidths.Add(wall.Geometry.Width, wallSegmentPath);
                }
            }

            // A story or unit with no walls still gets its branch, holding a single null in both
            // trees, so every listed story or unit keeps a path. walls is a deferred Where, so
            // Count() runs the filter again.
            if (walls.Count() == 0)
            {
                wallLines.Add(null, wallSegmentPath);
                wallWidths.Add(null, wallSegmentPath);
            }
        }

        /// <summary>
        /// scope must be "unit" or "story"; any other string returns two empty trees. One branch is
        /// produced per listed unit or story, in list order, at a path built from its id and
        /// dataPath.
        /// </summary>
        private static (DataTree<object>, DataTree<object>) ConvertWallSegmentsToTree(List<WallSegment> wallList,
            string scope, int[] dataPath, List<Story> stories, List<Unit> units)
        {
            var wallSegmentTreeDataPerScope = new DataTree<object>();
            var wallSegmentWidthTreeDataPerScope = new DataTree<object>();

            if (scope == "unit")
            {
                foreach (var unit in units)
                {
                    // Deferred filter; AddWallSegmentObjects enumerates it once in its loop and
                    // again in Count().
                    var wallsForUnit = wallList.Where(wall => wall.UnitId == unit.Id);
                    var wallSegmentPath = GrasshopperHelper.GetPathFromId(unit.Id, dataPath);
                    AddWallSegmentObjects(wallsForUnit, wallSegmentPath, ref wallSegmentTreeDataPerScope,
                        ref wallSegmentWidthTreeDataPerScope);
                }
            }
            else if (scope == "story")
            {
                foreach (var story in stories)
                {
                    var wallsForStory = wallList.Where(wall => wall.StoryId == story.Id);
                    var wallSegmentPath = GrasshopperHelper.GetPathFromId(story.Id, dataPath);
                    AddWallSegmentObjects(wallsForStory, wallSegmentPath, ref wallSegmentTreeDataPerScope,
                        ref wallSegmentWidthTreeDataPerScope);
                }
            }

            return (wallSegmentTreeDataPerScope, wallSegmentWidthTreeDataPerScope);
        }

        /// <summary>
        /// Same branch-filling rules as AddWallSegmentObjects, including the single null for an
        /// empty group, but without a width tree.
        /// </summary>
        private static void AddDividerObjects(IEnumerable<Divider> dividers, GH_Path dividerPath,
            ref DataTree<object> variantDataTree)
        {
            foreach (var divider in dividers)
            {
                object dividerGeom = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(divider.Segment, false);
                if (dividerGeom is List<object>)
                {
                    List<object> dividerGeometryList = dividerGeom as List<object>;
                    variantDataTree.AddRange(dividerGeometryList, dividerPath);
                }
                else
                {
                    variantDataTree.Add(dividerGeom, dividerPath);
                }
            }

            if (dividers.Count() == 0)
            {
                variantDataTree.Add(null, dividerPath);
            }
        }

        /// <summary>
        /// Mirrors ConvertWallSegmentsToTree, with the cast to List&lt;Divider&gt; done here for
        /// both scopes.
        /// </summary>
        private static DataTree<object> ConvertDividersToTree(VariantData variantData, string scope, int[] dataPath,
            List<Story> stories, List<Unit> units)
        {
            var dividerTreeDataPerScope = new DataTree<object>();

            List<Divider> dividers = variantData.Value as List<Divider>;
            if (scope == "unit")
            {
                foreach (var unit in units)
                {
                    var dividersForUnit = dividers.Where(divider => divider.UnitId == unit.Id);
                    var dividerPath = GrasshopperHelper.GetPathFromId(unit.Id, dataPath);
                    AddDividerObjects(dividersForUnit, dividerPath, ref dividerTreeDataPerScope);
                }
            }
            else if (scope == "story")
            {
                foreach (var story in stories)
                {
                    var dividersForStory = dividers.Where(divider => divider.StoryId == story.Id);
                    var dividerPath = GrasshopperHelper.GetPathFromId(story.Id, dataPath);
                    AddDividerObjects(dividersForStory, dividerPath, ref dividerTreeDataPerScope);
                }
            }

            return dividerTreeDataPerScope;
        }
    }
}
