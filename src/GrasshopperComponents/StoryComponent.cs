/*
 * Turns the stories list of a Finch variant into five data trees branched by story id. Each story
 * gets a floor surface and a prefixed id, plus its wall centerlines with widths and its
 * zero-thickness separator lines. VariantToDataTree walks the stories once. It builds each surface
 * from the exterior polygon in Gross mode or the interior one in Net mode. It also collects edges
 * from each story's wall guide graph into per-path lists, keeping "simple" guides as walls and
 * "none" guides as separators. Those lists are deduplicated by a rounded endpoint hash before they
 * fill the trees. The nia flag is persisted and toggled from the context menu.
 */
using System;
using System.Collections.Generic;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Finch.Api;
using GH_IO.Serialization;

using Finch.Api.Geometry;
using Polyline = Rhino.Geometry.Polyline;

namespace Finch.GrasshopperComponents
{
    public class StoryComponent : FinchDataPackageReciever
    {
        private static readonly string storySurfaceName = "Stories";
        private static readonly string storyIdName = "Id";
        private static readonly string storyWallsName = "Walls";
        private static readonly string storyWallWidthName = "Wall Width";
        private static readonly string storySeparatorsName = "Separators";

        /// <summary>
        /// SpaceComponent also requests this path to look up story heights.
        /// </summary>
        public static readonly string connectionPath = "outputs/stories";

        public override Guid ComponentGuid => new Guid("17f5b51e-c9f5-4a5d-81fe-b8560c1c6efa");
        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.story.png");
        protected override string ComponentHelp => $"One branch per story, {FinchDataPackageReciever.storyStructureDescription}, holding a single item. The Id output is what the upload components key on: Story Wall Upload, Window Upload and Balcony Upload all take it as their Id input and match their other inputs against these same branch paths.<br/><br/>Ids are prefixed with the variant id so a graph driving several variants at once cannot send one variant's data to another. The upload components strip the prefix themselves, so pass the Id output through unchanged.<br/><br/>A story with no walls still gets its branches, so Walls, Wall Width and Separators keep the same structure as Stories and Id. Wall Width is text rather than a number, written with a dot as the decimal separator regardless of the Rhino locale.<br/><br/>Right-click to switch between Gross and Net area; the component label shows which is active. If the outputs are empty, generate the variant in Finch first.";
        /// <summary>
        /// True selects the interior polygon for the Stories surface.
        /// </summary>
        private bool nia = false;

        public StoryComponent() : base($"Story", $"Story", $"The stories of every building in a variant, with their walls and separators", "Finch", FinchCategories.Hierarchy.ToString())
        {
            this.SetNiaGfaMessage();
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "Gross", NiaClicked, true, !(nia));
            GH_DocumentObject.Menu_AppendItem(menu, "Net", NiaClicked, true, nia);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }

        private void SetNiaGfaMessage() {
            Message = nia ? "Net" : "Gross";
            base.OnDisplayExpired(true);
        }

        private void NiaClicked(object sender, EventArgs e) {
            nia = !nia;
            SetNiaGfaMessage();
            ExpireSolution(true);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("Nia", nia);
            return base.Write(writer);
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            reader.TryGetBoolean("Nia", ref nia);
            SetNiaGfaMessage();
            return base.Read(reader);
        }

        /// <summary>
        /// Only the stories entry is requested. Everything this component outputs comes from it.
        /// </summary>
        public override List<string> VariantData => new List<string>{connectionPath};

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(storySurfaceName, "S", $"Story floor surface, one per story {FinchDataPackageReciever.storyStructureDescription}", GH_ParamAccess.tree);
            pManager.AddTextParameter(storyIdName, "ID", $"Finch id of the story, prefixed with the variant id. Feed to Story Wall Upload, Window Upload or Balcony Upload {FinchDataPackageReciever.storyStructureDescription}", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(storyWallsName, "W", $"Wall centerlines of the story {FinchDataPackageReciever.storyStructureDescription}", GH_ParamAccess.tree);
            pManager.AddTextParameter(storyWallWidthName, "WW", "Wall width in mm as text, one per wall, dot as decimal separator. Feed straight to Story Wall Upload", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(storySeparatorsName, "SP", "Separator lines: walls with no thickness, used to divide space without building anything", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // There is no early return here. A missing stories entry is handled inside
            // VariantToDataTree, which adds a warning and returns empty trees.
            var storyDataTrees = VariantToDataTree(finchDataPackage.Variant.Id, finchDataPackage.VariantData, path.Indices);

            DA.SetDataTree(Params.IndexOfOutputParam(storySurfaceName), storyDataTrees.Surface);
            DA.SetDataTree(Params.IndexOfOutputParam(storyIdName), storyDataTrees.Id);
            DA.SetDataTree(Params.IndexOfOutputParam(storyWallsName), storyDataTrees.Walls);
            DA.SetDataTree(Params.IndexOfOutputParam(storyWallWidthName), storyDataTrees.WallWidth);
            DA.SetDataTree(Params.IndexOfOutputParam(storySeparatorsName), storyDataTrees.Separators);
        }

        private class StoryDataTrees
        {
            public DataTree<Object> Surface = new DataTree<Object>();
            public DataTree<Object> Id = new DataTree<Object>();
            public DataTree<Object> Walls = new DataTree<Object>();
            public DataTree<Object> WallWidth = new DataTree<Object>();
            public DataTree<Object> Separators = new DataTree<Object>();
        }

        /// <summary>
        /// One two-point centerline and its width. Width is read only for walls; separators use
        /// just the line.
        /// </summary>
        private class WallGuide {
            public Polyline Line;
            public double Width;
        }

        private StoryDataTrees VariantToDataTree(string variantId, Dictionary<string, VariantData> finchData, int[] indices)
        {
            var storyDataTree = new StoryDataTrees();
            var stories = GrasshopperHelper.GetVariantValue<List<Story>>(finchData, connectionPath);
            // Returns the empty trees so every output is set, just with no data.
            if(stories == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No {connectionPath} in this variant, nothing to show. Generate the variant in Finch first.");
                return storyDataTree;
            }
            // The lists are keyed by branch path, so stories that map to the same path merge their
            // guides before deduplication.
            var wallGuidesDict = new Dictionary<GH_Path, List<WallGuide>>();
            var separatorsDict = new Dictionary<GH_Path, List<WallGuide>>();

            foreach (Story story in stories)
            {
                var path = GrasshopperHelper.GetPathFromId(story.Id, indices);

                var base2d = nia ? story.InteriorPolygon as Polygon : story.ExteriorPolygon as Polygon;
                storyDataTree.Surface.Add(RhinoHelper.PolygonToPlanarBrepWithHoles(base2d), path);
                storyDataTree.Id.Add($"{variantId}_{story.Id}", path);

                // Entries are created before the WallGuides null check. This is what gives a story
                // without walls its empty Walls, Wall Width and Separators branches.
                if (!wallGuidesDict.ContainsKey(path)) wallGuidesDict.Add(path, new List<WallGuide>());
                if (!separatorsDict.ContainsKey(path)) separatorsDict.Add(path, new List<WallGuide>());

                if(story.WallGuides == null) continue;

                // The same edge graph is scanned twice, once for each guide type, so every edge
                // lands in at most one of the two lists.
                wallGuidesDict[path].AddRange(FinchEdgeGraphToRhino(story.WallGuides, "simple"));
                separatorsDict[path].AddRange(FinchEdgeGraphToRhino(story.WallGuides, "none"));
            }

            // Deduplication works within each path only. The same line in two different branches
            // is kept in both.
            wallGuidesDict = RemoveDuplicateGeometry(wallGuidesDict);
            separatorsDict = RemoveDuplicateGeometry(separatorsDict);

            foreach (var kvp in wallGuidesDict)
            {
                // EnsurePath creates the branch even when its list is empty, so the wall outputs
                // keep the same paths as Stories and Id.
                storyDataTree.Walls.EnsurePath(kvp.Key);
                storyDataTree.WallWidth.EnsurePath(kvp.Key);

                foreach (var guide in kvp.Value) {
                    // The line and its width are added in the same iteration, so item i of Wall
                    // Width belongs to wall i of Walls.
                    storyDataTree.Walls.Add(guide.Line, kvp.Key);
                    // Written with a dot as the decimal separator regardless of the Rhino
                    // locale, so the Story Wall Upload component gets the same value either way.
                    storyDataTree.WallWidth.Add(guide.Width.ToString(System.Globalization.CultureInfo.InvariantCulture), kvp.Key);
                }
            }

            foreach (var kvp in separatorsDict)
            {
                storyDataTree.Separators.EnsurePath(kvp.Key);

                foreach (var separator in kvp.Value) storyDataTree.Separators.Add(separator.Line, kvp.Key);
            }

            return storyDataTree;
        }

        /// <summary>
        /// Builds new lists that keep only the first guide for each hash, in the original order.
        /// The same keys are kept, including those with empty lists.
        /// </summary>
        private Dictionary<GH_Path, List<WallGuide>> RemoveDuplicateGeometry(Dictionary<GH_Path, List<WallGuide>> geometryLists)
        {
            var finalDictionary = new Dictionary<GH_Path, List<WallGuide>>();

            foreach (var key in geometryLists.Keys)
            {
                var lineHashes = new HashSet<int>();
                finalDictionary.Add(key, new List<WallGuide>());

                foreach (var geometry in geometryLists[key])
                {
                    if (lineHashes.Add(HashPolyline(geometry.Line))) finalDictionary[key].Add(geometry);
                }
            }

            return finalDictionary;
        }

        /// <summary>
        /// Only the first segment is hashed, which for the two-point lines built here is the whole
        /// line. The endpoints are put in a fixed order using Point3d's comparison, so a line and
        /// its reverse hash alike. For example, (0,0,0)-(5,0,0) is swapped to (5,0,0),(0,0,0),
        /// which matches the reverse line as it stands.
        /// </summary>
        private int HashPolyline(Polyline polyline)
        {
            var segments = polyline.GetSegments();
            var first = segments[0].From;
            var second = segments[0].To;

            if (segments[0].From < segments[0].To)
            {
                first = segments[0].To;
                second = segments[0].From;
            }

            // Each coordinate is rounded before combining, so endpoints that differ only past the
            // seventh decimal give the same hash. The hashes are compared only within one call, so
            // HashCode's per-process seed does not matter.
            return HashCode.Combine(Round(first.X), Round(first.Y), Round(first.Z), Round(second.X), Round(second.Y), Round(second.Z));
        }

        private double Round(double value)
        {
            return Math.Round(value, 7);
        }

        /// <summary>
        /// Edge row i of the graph is paired with the guide stored under the key i.ToString(). The
        /// row holds its from and to vertex indices, and each vertex holds x, y and z. Only guides
        /// with the requested type and source "story-plan" become lines. All others are skipped, so
        /// the returned list can be shorter than the edge count.
        /// </summary>
        private List<WallGuide> FinchEdgeGraphToRhino(WallGuides wallGuides, string geometryType)
        {
            var vertices = wallGuides.EdgeGraph.Vertices;
            var edges = wallGuides.EdgeGraph.Edges;
            var lines = new List<WallGuide>();

            // The edge array is two-dimensional, so its row count is taken from dimension 0.
            int numberOfEdges = edges.GetLength(0);

            for (int index = 0; index < numberOfEdges; index++)
            {
                int fromIndex = edges[index, 0];
                int toIndex = edges[index, 1];
                WallGuideGeometry geometry = wallGuides.Guides[index.ToString()];

                if (geometry.Type.Type == geometryType && geometry.Source == "story-plan")
                {
                    var fromPoint = new Point3d(vertices[fromIndex][0], vertices[fromIndex][1], vertices[fromIndex][2]);
                    var toPoint = new Point3d(vertices[toIndex][0], vertices[toIndex][1], vertices[toIndex][2]);

                    // The width comes from the guide's type, so every edge of the same type
                    // carries its own value from the data.
                    lines.Add(new WallGuide { Line = new Polyline(new[] { fromPoint, toPoint }), Width = geometry.Type.Width});
                }
            }

            return lines;
        }
    }
}
