/*
 * Turns Grasshopper wall and separator curves into upload payloads for the stories of one variant.
 * GetData copies the four input trees and the Remove Walls flag into the worker.
 * ConvertToVariantData then runs for a branch path. It keeps the ids that carry that variant's
 * prefix and reads the wall, width and separator branches at each id's path. It splits each
 * polyline into consecutive two-point segments and groups them by story id. For each story id it
 * emits an optional removal payload followed by a segment payload, in that order, and returns null
 * after recording an error if a width is unparseable or too large.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperAsyncComponent;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Finch.Api;
using Finch.Api.Geometry;

namespace Finch.GrasshopperComponents
{
    /// <summary>
    /// Uploads wall guide segments to the stories of a variant.
    ///
    /// Matching is by branch path: the Id tree drives the component, and the
    /// geometry, width and separator inputs are each read at that same branch
    /// path.
    /// </summary>
    public class StoryWallUploadComponent : FinchUploader
    {
        /// <summary>
        /// These names are both the parameter names registered in RegisterInputParams and the keys
        /// GetData uses to find each input, so renaming one changes both the registration and the
        /// lookup.
        /// </summary>
        private static readonly string idsName = "Id";
        private static readonly string wallsName = "Walls";
        private static readonly string wallWidthsName = "Walls Width";
        private static readonly string separatorsName = "Separators";
        private static readonly string removeWallsName = "Remove Walls";

        /// <summary>
        /// GetData fills the fields of one worker and ConvertToVariantData dereferences them, so
        /// GetData has to have run first.
        /// </summary>
        public class StoryWallUploadWorker : FinchUploaderWorker
        {
            /// <summary>
            /// Largest wall width accepted, in mm.
            /// </summary>
            private const double MaxWallWidthMm = 10000.0;

            /// <summary>
            /// Trees keep Grasshopper's branch paths, which the conversion uses to pair each id
            /// with its walls, widths and separators.
            /// </summary>
            private GH_Structure<GH_String> ids;
            private GH_Structure<IGH_GeometricGoo> walls;
            private GH_Structure<GH_String> wallWidths;
            private GH_Structure<IGH_GeometricGoo> separators;
            /// <summary>
            /// Stays false unless the optional Remove Walls input supplies a value, since GetData
            /// leaves it unchanged when nothing is connected.
            /// </summary>
            private bool removeWalls = false;

            public StoryWallUploadWorker(GH_Component parent) : base(parent) { }

            /// <summary>
            /// Returns the payloads for the variant whose id prefix comes from branchPath. The list
            /// is empty when no id matches, or when no story has segments and Remove Walls is off.
            /// Null means a width was rejected.
            /// </summary>
            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var parent = Parent as StoryWallUploadComponent;
                var results = new List<VariantDataWrapper>();

                // Ids of this variant start with this prefix, and it is stripped before an id is
                // used as a story key.
                string prefix = GetVariantIdPrefix(branchPath);

                // Collect every id of this variant across the whole tree.
                var allIds = ids.AllData(true).ToList();

                // This list takes every item of every Id branch, while the loop below reads only
                // item 0 of each branch. An id at index 1 or later therefore still gets a removal
                // payload when Remove Walls is set, but never any segments.
                var storyIds = new List<string>();
                foreach (var rawId in allIds)
                {
                    if (rawId is GH_String idString && idString.Value.StartsWith(prefix))
                    {
                        storyIds.Add(StripVariantPrefix(prefix, idString.Value));
                    }
                }

                // Maps each story id to its segments, walls and separators together, in the order
                // they were read.
                var wallTable = new Dictionary<string, List<WallGuideSegment>>();

                foreach (var idPath in ids.Paths)
                {
                    var idItem = ids.get_DataItem(idPath, 0) as GH_String;
                    if (idItem == null || !idItem.Value.StartsWith(prefix)) continue;
                    string storyId = StripVariantPrefix(prefix, idItem.Value);

                    // Geometry, width and separators are each read at this id's
                    // branch path. Where that branch is missing they may share
                    // a single flattened branch - a common case where one set
                    // of walls is applied to every story - in which case the
                    // one branch is used for all of them.
                    var geometryBranch = walls.get_Branch(idPath) as List<IGH_GeometricGoo>;
                    // Example: ids at {0;0} and {0;1} with Walls in the single branch {0} give
                    // both stories the same walls. With Walls split over {0} and {1}, neither id
                    // path matches and both stories get no walls.
                    if (geometryBranch == null && walls.Paths.Count == 1)
                        geometryBranch = walls.Branches[0];

                    var separatorBranch = separators.get_Branch(idPath) as List<IGH_GeometricGoo>;
                    if (separatorBranch == null && separators.Paths.Count == 1)
                        separatorBranch = separators.Branches[0];

                    var widthBranch = wallWidths.get_Branch(idPath) as List<GH_String>;
                    if (widthBranch == null && wallWidths.Paths.Count == 1)
                    {
                        widthBranch = wallWidths.Branches[0];
                    }

                    // Without any width the walls are skipped rather than given a default, but the
                    // story's separators are still processed below.
                    if (geometryBranch == null || widthBranch == null || widthBranch.Count == 0)
                        geometryBranch = new List<IGH_GeometricGoo>();

                    for (int k = 0; k < geometryBranch.Count; k++)
                    {
                        // A width branch shorter than the wall branch repeats its last entry:
                        // widths 200 and 150 against three walls give 200, 150, 150.
                        GH_String widthStr = widthBranch.Count > k ? widthBranch[k] : widthBranch.Last();
                        // Widths arrive as text (e.g. "200.3333…") with a dot decimal
                        // separator, exactly as the Story component wrote them.
                        if (!double.TryParse(widthStr.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out double width))
                        {
                            parent.Errors.Add(($"Wall width must be a number (got {widthStr.Value})", GH_RuntimeMessageLevel.Error));
                            // Returning null abandons the whole branch, including segments already
                            // gathered for earlier stories; the message reaches the component
                            // through parent.Errors.
                            return null;
                        }
                        // The bound is inclusive: 10000 passes and 10000.5 is rejected.
                        if (width > MaxWallWidthMm)
                        {
                            parent.Errors.Add(($"Wall width cannot exceed {MaxWallWidthMm}mm (got {width}mm)", GH_RuntimeMessageLevel.Error));
                            return null;
                        }

                        IGH_GeometricGoo geometry = geometryBranch[k];
                        // A null item is skipped but k still advances, so the remaining widths
                        // stay aligned with their wall positions.
                        if (geometry is null) continue;

                        // Only Polyline results are turned into segments; other geometry kinds
                        // returned by the conversion are ignored.
                        var finchGeometries = GrasshopperHelper.ToFinchGeometries(geometry);
                        foreach (var geom in finchGeometries)
                        {
                            if (geom is Polyline polyline)
                            {
                                // A polyline of n points gives n - 1 segments, each from point i
                                // to point i + 1. Four points give three walls, all with this
                                // item's width.
                                for (int i = 0; i < polyline.points.Length - 1; i++)
                                {
                                    var segment = new WallGuideSegment()
                                    {
                                        Geometry = new GeometryType("simple", width),
                                        LineSegment = new LineSegment(polyline.points[i], polyline.points[i + 1])
                                    };
                                    // The story's list is created on first use, so a story that
                                    // produced no segment has no entry and is skipped at upload
                                    // time.
                                    if (!wallTable.ContainsKey(storyId)) wallTable.Add(storyId, new List<WallGuideSegment>());
                                    wallTable[storyId].Add(segment);
                                }
                            }
                        }
                    }

                    // Separators have no width, so they are uploaded with a
                    // "none" geometry type (a zero-width wall) in the same
                    // list of guide segments.
                    if (separatorBranch == null)
                        separatorBranch = new List<IGH_GeometricGoo>();

                    // Separators are taken item by item like walls, but they need no width branch,
                    // so they are processed even when widths are missing.
                    for (int k = 0; k < separatorBranch.Count; k++)
                    {
                        IGH_GeometricGoo separator = separatorBranch[k];
                        if (separator is null) continue;

                        var finchSeparators = GrasshopperHelper.ToFinchGeometries(separator);
                        foreach (var geom in finchSeparators)
                        {
                            if (geom is Polyline polyline)
                            {
                                for (int i = 0; i < polyline.points.Length - 1; i++)
                                {
                                    var segment = new WallGuideSegment()
                                    {
                                        Geometry = new GeometryType("none"),
                                        LineSegment = new LineSegment(polyline.points[i], polyline.points[i + 1])
                                    };
                                    if (!wallTable.ContainsKey(storyId)) wallTable.Add(storyId, new List<WallGuideSegment>());
                                    wallTable[storyId].Add(segment);
                                }
                            }
                        }
                    }
                }

                foreach (var storyId in storyIds)
                {
                    // Optionally wipe the story's existing walls before the new
                    // guide segments are laid down.
                    if (removeWalls)
                    {
                        var removeStoryIds = new List<string>() { storyId };
                        // The payload names a single story, so each story gets its own removal
                        // request.
                        var removePayload = new RemoveStoryPlansPayload() { StoryPlans = removeStoryIds };
                        // Weight 0 marks the removal as carrying no segments. It is added before
                        // the same story's upload wrapper, so the removal comes first in results.
                        var removeWrapper = new VariantDataWrapper()
                        {
                            VariantData = removePayload,
                            VariantDataPath = "N/A",
                            VariantDataType = "removeStoryPlans",
                            Weight = 0
                        };
                        results.Add(removeWrapper);
                    }

                    // A story without segments still has its removal queued above, so Remove Walls
                    // with empty geometry queues only the removal.
                    if (!wallTable.ContainsKey(storyId)) continue;

                    var guideSegmentPayload = new WallGuideSegmentPayload();
                    guideSegmentPayload.WallGuideSegments = wallTable[storyId].ToArray();
                    guideSegmentPayload.StoryIds = new string[] { storyId };

                    // Weight is the number of segments in the payload, for example 3 for one
                    // four-point polyline.
                    var result = new VariantDataWrapper()
                    {
                        VariantData = guideSegmentPayload,
                        VariantDataPath = "N/A",
                        VariantDataType = uploadWallGuideSegmentsDataType,
                        Weight = wallTable[storyId].Count
                    };

                    results.Add(result);
                }

                return results;
            }

            /// <summary>
            /// Creates a new worker bound to the same component; its input fields stay unset until
            /// GetData fills them.
            /// </summary>
            public override WorkerInstance Duplicate() => new StoryWallUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                DA.GetDataTree(Params.IndexOfInputParam(idsName), out ids);
                DA.GetDataTree(Params.IndexOfInputParam(wallsName), out walls);
                DA.GetDataTree(Params.IndexOfInputParam(wallWidthsName), out wallWidths);
                DA.GetDataTree(Params.IndexOfInputParam(separatorsName), out separators);
                DA.GetData(removeWallsName, ref removeWalls);
                base.GetData(DA, Params);
            }
        }

        public StoryWallUploadComponent() : base("Story Wall Upload", "Story Wall Up", "Uploads wall centerlines to the stories of a variant", "Finch", FinchCategories.Hierarchy.ToString())
        {
            BaseWorker = new StoryWallUploadWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.story_wall_upload.png");
        public override Guid ComponentGuid => new Guid("B5202E11-D886-4AB5-97D3-8231EE344E1D");

        /// <summary>
        /// The 10000mm limit stated here mirrors MaxWallWidthMm, and the matching rules describe
        /// ConvertToVariantData, so changing either side alone leaves this help out of date.
        /// </summary>
        protected override string ComponentHelp => @"<b>Matching</b><br/>" +
            @"The Id tree drives this component: one pass per Id branch, and Walls, Walls Width and Separators are each read at that <i>same</i> branch path. Feeding Id straight from the Story component's Id output gives you the right paths for free.<br/><br/>" +
            @"Two relaxations. An input with exactly one branch is used for every story, which is how you apply one set of walls everywhere. A Walls Width branch shorter than its Walls branch repeats its last value for the remaining walls, so a single width covers a whole story.<br/><br/>" +
            @"Beyond that the paths must line up. An input with several branches and none matching a story's path contributes nothing, and usually surfaces as ""is the input tree structure correct?"". A Graft or Flatten between the Story component and this one is the usual cause.<br/><br/>" +
            @"Only the first item of each Id branch is read, so flattening the Id output into one branch silently uploads to a single story.<br/><br/>" +
            @"<b>Geometry</b><br/>" +
            @"Curves are exploded into straight segments; each segment becomes one wall of the given width. Width is read as text with a dot decimal separator, as the Story component emits it, and may not exceed 10000mm. Separators upload as zero-width walls: they divide space without building anything.<br/><br/>" +
            @"Separators and Remove Walls are optional. Remove Walls clears the story's existing walls before the new ones land, and defaults to false.";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(idsName, "ID", "Story ids from the Story component. Drives the matching: every other input is read at these branch paths", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallsName, "W", "Wall centerlines, matched to Id by branch path. Curves are exploded into segments. A single branch is used for every story", GH_ParamAccess.tree);
            pManager.AddTextParameter(wallWidthsName, "WW", "Wall width in mm as text, dot decimal separator, max 10000. One per wall; a short branch repeats its last value", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(separatorsName, "S", "Optional. Zero-width walls that divide space without building anything, matched to Id by branch path", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(removeWallsName, "RW", "Optional. True clears the story's existing walls before uploading the new ones. Default false", GH_ParamAccess.item);
            // These inputs are marked optional after the Add calls because the index lookup only
            // finds parameters that are already registered. Grasshopper flags a non-optional input
            // that is left empty.
            Params.Input[Params.IndexOfInputParam(separatorsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(removeWallsName)].Optional = true;
            base.RegisterInputParams(pManager);
        }
    }
}
