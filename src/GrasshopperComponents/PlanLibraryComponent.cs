/*
 * Fetches plan templates from a Finch library and splits each one into Grasshopper data trees of
 * curves, planes, numbers and text, plus the raw JSON. The component declares the parameters, and
 * its nested worker does the work: GetData reads the inputs, DoWork clears the output trees and
 * awaits LoadPlanTemplates, and SetData publishes the trees. LoadPlanTemplates resolves the
 * organization, builds the tag filter, then fetches each template and passes it to AddToOutput
 * under its own branch path. The worker's output trees are shared state between DoWork and
 * SetData, so the fetch must finish before SetData runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperAsyncComponent;
using Newtonsoft.Json;
using Rhino.Collections;
using Rhino.Geometry;
using Polyline = Rhino.Geometry.Polyline;

namespace Finch.GrasshopperComponents
{
    public class PlanLibraryComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Grasshopper identifies this component by this GUID when saving and reopening documents,
        /// so changing it stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0795FD67-92A4-4849-BA3D-FB68B66CADBE");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library.png");
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(new string[]
        {
            Description,
            "Plan templates are the unit layouts Finch fits into buildings. This component reads the library and takes no Finch Data input; it is scoped by organization instead.<br/><br/>" +
            "One branch per plan template, and every output uses that same structure, so a given branch of Walls, Wall Widths, Space Bounds and Name all belong to the same template.<br/><br/>" +
            "Within a template the related outputs line up item for item: Wall Widths with Walls, Transition Widths and Types with Transition Planes, Window Widths and Types with Window Planes, Space Bound Names with Space Bounds.<br/><br/>" +
            "Organization and Tags are optional; leave Organization blank for your personal templates. Load is a trigger that fetches the list. The Json output carries the raw template, which is what Plan Template Geometry and the generate-plan components consume."
        });

        /// <summary>
        /// The worker given here is the instance the async base component runs, and Duplicate
        /// produces further instances from it.
        /// </summary>
        public PlanLibraryComponent()
            : base("Plan Library", "Plan Library", "Lists the plan templates in your personal or organization library, decomposed into geometry", "Finch", FinchCategories.Libraries.ToString())
        {
            BaseWorker = new PlanLibraryWorker(this);
        }

        /// <summary>
        /// Inputs are registered under the static name strings so that GetData can later find each
        /// one with IndexOfInputParam rather than by position.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(organizationName, "O", "Optional. Organization to read from; leave blank for your personal templates", GH_ParamAccess.item);
            pManager.AddTextParameter(tagsName, "T", "Optional. Only return templates carrying these tags", GH_ParamAccess.list);
            pManager.AddBooleanParameter(loadName, "L", "Load Plan Templates", GH_ParamAccess.item);

            // Organization and Tags may stay unconnected without the component reporting missing
            // input; Load stays required.
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(tagsName)].Optional = true;
        }

        /// <summary>
        /// Every output has tree access because each template gets its own branch; SetData finds
        /// each output by name, so registration order can change without touching SetData.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(planBoundsName, "PB", "Bounds of the plan", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallsName, "W", "Walls inside the plan (Lines)", GH_ParamAccess.tree);
            pManager.AddNumberParameter(wallWidthsName, "WW", "Wall width in mm, one per wall in the same branch", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(spaceDividersName, "SD", "SpaceDividers inside the plan (Lines)", GH_ParamAccess.tree);
            pManager.AddPlaneParameter(transitionPlanesName, "TP", "Placement plane of each door in the template", GH_ParamAccess.tree);
            pManager.AddNumberParameter(transitionWidthName, "TW", "Door width in mm, one per transition plane", GH_ParamAccess.tree);
            pManager.AddTextParameter(transitionTypesName, "TT", "Door type, one per transition plane", GH_ParamAccess.tree);
            pManager.AddPlaneParameter(windowPlanesName, "WP", "Placement plane of each window in the template", GH_ParamAccess.tree);
            pManager.AddNumberParameter(windowWidthsName, "WiW", "Window width in mm, one per window plane", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowTypesName, "WT", "Window type, one per window plane", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(spacesBoundsName, "SB", "Bounds for the spaces in the Plan (Closed Curves)", GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceBoundsNamesName, "SBN", "Name of each space, one per space bound curve", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(constraintsName, "C", "Geometry marked as constrained, which cannot stretch when the plan is fitted", GH_ParamAccess.tree);
            pManager.AddTextParameter(tagsName, "Ta", "Tags for the Plan Templates", GH_ParamAccess.tree);
            pManager.AddNumberParameter(latitudeName, "La", "Latitude of the plan", GH_ParamAccess.tree);
            pManager.AddNumberParameter(longitudeName, "Lo", "Longitude of the plan", GH_ParamAccess.tree);
            pManager.AddTextParameter(continentName, "Co", "Continent tag on the plan template", GH_ParamAccess.tree);
            pManager.AddTextParameter(namesName, "N", "Names for the Plan Templates", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(publicPlanName, "P", "Public (default set to false)", GH_ParamAccess.tree);
            pManager.AddTextParameter(jsonName, "JS", "The raw plan template, as consumed by Plan Template Geometry and Generate Plan", GH_ParamAccess.tree);
        }

        /// <summary>
        /// These strings are both the parameter names shown to users and the keys used to look the
        /// parameters up, so renaming one changes both at once.
        /// </summary>
        public static readonly string organizationName = "Organization";
        public static readonly string loadName = "Load Plan Templates";
        public static readonly string planBoundsName = "Plan Bounds";
        public static readonly string wallsName = "Walls";
        public static readonly string wallWidthsName = "Wall Widths";
        public static readonly string spaceDividersName = "Space Dividers";
        public static readonly string transitionPlanesName = "Transition Planes";
        public static readonly string transitionWidthName = "Transition Widths";
        public static readonly string transitionTypesName = "Transition Types";
        public static readonly string windowPlanesName = "Window Planes";
        public static readonly string windowWidthsName = "Window Widths";
        public static readonly string windowTypesName = "Window Types";
        public static readonly string spacesBoundsName = "Space Bounds";
        public static readonly string spaceBoundsNamesName = "Space Bounds Names";
        public static readonly string constraintsName = "Constraints";
        /// <summary>
        /// Tags is used for both an input and an output; input and output indices are searched in
        /// separate lists, so sharing the name causes no clash.
        /// </summary>
        public static readonly string tagsName = "Tags";
        public static readonly string latitudeName = "Latitude";
        public static readonly string longitudeName = "Longitude";
        public static readonly string continentName = "Continent";
        public static readonly string namesName = "Name";
        public static readonly string publicPlanName = "Public";
        public static readonly string jsonName = "Json";
        /// <summary>
        /// None keeps empty pieces when splitting tags, which is why LoadPlanTemplates filters out
        /// empty strings itself.
        /// </summary>
        private static readonly StringSplitOptions splitOptions = StringSplitOptions.None;

        /// <summary>
        /// Runs one load on the async component's background thread, filling the private output
        /// structures that SetData later hands to Grasshopper.
        /// </summary>
        public class PlanLibraryWorker : WorkerInstance
        {
            /// <summary>
            /// False until GetData reads a true Load value, so a worker that has not received input
            /// does nothing in DoWork.
            /// </summary>
            private bool loadInput;
            private string organizationInput;
            private readonly List<GH_String> tagsListInput = new List<GH_String>();

            public PlanLibraryWorker(GH_Component parent) : base(parent)
            {
            }

            /// <summary>
            /// When Load is false, this returns before clearing anything and without calling Done.
            /// </summary>
            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                if (!loadInput)
                    return;

                // Clearing first keeps branches from an earlier load from mixing with the new
                // results, since AddToOutput only appends.
                ClearOutputs();
                var task = LoadPlanTemplates(ReportProgress);
                // Wait blocks this worker thread until every template is fetched and appended; an
                // exception thrown inside the task, such as an invalid door or window type, comes
                // out here wrapped in an AggregateException.
                task.Wait();
                Done("PlanTemplate");
            }

            private void ClearOutputs()
            {
                planBoundsOutput.Clear();
                wallsOutput.Clear();
                wallWidthsOutput.Clear();
                spaceDividersOutput.Clear();
                transitionPlanesOutput.Clear();
                transitionWidthsOutput.Clear();
                transitionTypesOutput.Clear();
                windowPlanesOutput.Clear();
                windowWidthsOutput.Clear();
                windowTypesOutput.Clear();
                spacesBoundsOutput.Clear();
                spaceBoundsNamesOutput.Clear();
                constraintsOutput.Clear();
                tagsOutput.Clear();
                latitudeOutput.Clear();
                longitudeOutput.Clear();
                continentOutput.Clear();
                planNamesOutput.Clear();
                publicPlanOutput.Clear();
                jsonOutput.Clear();
            }

            /// <summary>
            /// Resolves the organization, collects tags, fetches the matching template ids, then
            /// fetches each template one at a time and appends it to the outputs.
            /// </summary>
            private async Task LoadPlanTemplates(Action<string, double> reportProgress)
            {
                // An empty id is passed on when no organization text was given, and that empty id
                // scopes the list fetch.
                string organizationId = "";
                if (organizationInput != null)
                {
                    organizationId = await SyncHelper.GetOrganizationId(organizationInput, RhinoHelper.PluginConfig);
                }

                var tagList = new List<string>();
                // A single tag text may hold several tags on separate lines; for example "a",
                // NewLine, NewLine, "b" splits into "a", "" and "b", and only "a" and "b" are
                // kept.
                foreach (GH_String tag in tagsListInput)
                {
                    if (tag.Value.Contains(Environment.NewLine))
                    {
                        var tagSplit = tag.Value.Split(new [] { Environment.NewLine }, splitOptions);
                        foreach (var item in tagSplit)
                        {
                            if (item != null && item != "")
                                tagList.Add(item);
                        }
                    }
                    else
                    {
                            // A tag without a newline is added as it is, even when empty.
                            tagList.Add(tag.Value);
                    }

                }

                var planTemplateIds = await SyncHelper.FetchPlanTemplateList(organizationId, tagList, RhinoHelper.PluginConfig);

                int planCount = 0;
                // Templates go to branches {0}, {1}, {2} and so on, in the order the id list
                // returns them.
                GH_Path path = new GH_Path(planCount);
                foreach (var planTemplateId in planTemplateIds)
                {
                    // Each template is awaited before the next is requested, so fetches run one
                    // after another.
                    var pt = await SyncHelper.FetchPlanTemplate(planTemplateId.Id, RhinoHelper.PluginConfig);

                    AddToOutput(pt, path);
                    planCount++;
                    path = path.Increment(0);
                    // Progress is the fraction of templates done, for example 3 of 4 gives 0.75;
                    // with an empty id list the loop never runs, so the count is never a divisor.
                    reportProgress(Id, ((double)planCount) / ((double)planTemplateIds.Count));
                }
            }

            /// <summary>
            /// Appends every part of one template to the output trees under the given path, so each
            /// output gets branch data for that template in the same call.
            /// </summary>
            private void AddToOutput(PlanTemplate pt, GH_Path path)
            {
                // Each bound polyline is broken into separate two-point segments rather than kept
                // as one curve.
                List<GH_Curve> planCurves = FinchToGH_Curve(pt.Bounds);
                foreach (var curve in planCurves)
                {
                    planBoundsOutput.Append(curve, path);
                }

                // Walls are accessible over the wallguides. One curve and one width per wall, written sequentially, so the Wall Widths tree lines up with each branch of Walls by position.
                List<GH_Curve> ghWallGuides = FinchToGH_Curve(pt.WallGuides, "simple");
                foreach (var wallGuide in ghWallGuides)
                {
                    wallsOutput.Append(wallGuide, path);
                }

                // This loop walks the same Guides collection with the same "simple" filter that
                // FinchToGH_Curve uses, which is what keeps each width at the same index as its
                // wall line.
                foreach (var guidePair in pt.WallGuides.Guides)
                {
                    if (guidePair.Value.Type.Type != "simple")
                        continue;
                    wallWidthsOutput.Append(new GH_Number(guidePair.Value.Type.Width), path);
                }

                // Guides typed "none" become space dividers; guides of any other type appear in
                // neither walls nor dividers.
                List<GH_Curve> ghDividers = FinchToGH_Curve(pt.WallGuides, "none");
                foreach (var divider in ghDividers)
                {
                    spaceDividersOutput.Append(divider, path);
                }

                // Transitions.
                foreach (var transition in pt.Transitions)
                {
                    // The plane is appended before the width check, so a failing transition still
                    // leaves its plane in the tree when the exception stops the load.
                    Plane plane = DoorHelper.CreateDoorPlane(transition);
                    transitionPlanesOutput.Append(new GH_Plane(plane), path);
                    if (!DoorHelper.TryGetTransitionWidth(transition, out double width))
                        throw new Exception("Invalid doortype " + transition.DefinitionId);
                    transitionWidthsOutput.Append(new GH_Number(width), path);
                    transitionTypesOutput.Append(new GH_String(transition.DefinitionId), path);
                }

                // Windows.
                foreach (var window in pt.Windows)
                {
                    // The window origin takes only the first two location values and sits at
                    // height zero, while the direction keeps all three components.
                    Point3d location = new Point3d(window.Location[0], window.Location[1], 0);
                    Vector3d direction = new Vector3d(window.Direction[0], window.Direction[1], window.Direction[2]);

                        // Crossing the direction with world Z gives a horizontal vector at right
                        // angles to it; for direction (1,0,0) the result is (0,-1,0).
                        Vector3d horizontal = Vector3d.CrossProduct(direction, Vector3d.ZAxis);

                    // The plane's X axis is the window direction and its Y axis is that horizontal
                    // vector.
                    Plane windowPlane = new Plane(location, direction, horizontal);
                    windowPlanesOutput.Append(new GH_Plane(windowPlane), path);

                    string windowId = window.DefinitionId;
                    // A window whose definition id is not among the known window definitions stops
                    // the whole load with an exception.
                    if (!WindowHelper.WindowDefinitions.ContainsKey(windowId))
                        throw new Exception("Invalid window type " + windowId);

                    // Scalable windows report definition width times the window's scale, for
                    // example 900 times 1.5 gives 1350; other windows report the definition width
                    // and ignore the scale.
                    if (WindowHelper.WindowDefinitions[windowId].IsScalable)
                    {
                        var unscaledWidth = WindowHelper.WindowDefinitions[windowId].Width;
                        windowWidthsOutput.Append(new GH_Number(unscaledWidth * window.Scale), path);
                    }
                    else
                    {
                        var unscaledWidth = WindowHelper.WindowDefinitions[windowId].Width;
                        windowWidthsOutput.Append(new GH_Number(unscaledWidth), path);
                    }

                    windowTypesOutput.Append(new GH_String(windowId), path);
                }

                // Rooms. Each room's bounds and its name go on their own sub path so that they stay in step by position within each plan.
                var roomBoundsPath = new GH_Path(path);
                // AppendElement adds a new last index of 1, so the first room index is 1 rather
                // than 0.
                roomBoundsPath = roomBoundsPath.AppendElement(1);

                // Only subcontainers with a non-empty space type id produce bounds and a name.
                foreach (var subContainer in pt.SubContainers)
                {
                    // The subcontainer transform is applied to its bounds so the room curves land
                    // in the plan's coordinates.
                    Transform transformForRhino = GeometryHelper.FinchToRhinoTransform(subContainer.Transform);
                    if (subContainer.SpaceTypeId != null && subContainer.SpaceTypeId != "")
                    {
                        var roomBounds = FinchToGH_Curve(subContainer.Bounds, transformForRhino);
                        foreach (var curve in roomBounds)
                        {
                            spacesBoundsOutput.Append(curve, roomBoundsPath);
                        }

                        // The display name comes from the first space type in the template whose
                        // id equals the subcontainer's space type id.
                        var spaceType = pt.SpaceTypes.Find(t => t.Id == subContainer.SpaceTypeId);
                        spaceBoundsNamesOutput.Append(new GH_String(spaceType.DisplayName), roomBoundsPath);
                    }

                    // The index advances for every subcontainer, including skipped ones, so for
                    // typed, untyped, typed subcontainers the rooms land on {0;1} and {0;3}.
                    roomBoundsPath = roomBoundsPath.Increment(1);
                }

                // Constraints.
                foreach (var constraint in pt.Constraints)
                {
                    // A constraint becomes one straight line between its first two vertices; it
                    // must have at least two, and any further vertices are not read.
                    Point3d p0 = ToRhinoPoint(constraint.Vertices[0]);
                    Point3d p1 = ToRhinoPoint(constraint.Vertices[1]);
                    var polyline = new Polyline(new[] { p0, p1 });
                    constraintsOutput.Append(new GH_Curve(polyline.ToNurbsCurve()), path);
                }

                foreach (var tag in pt.Tags)
                {
                    tagsOutput.Append(new GH_String(tag), path);
                }

                // A template without a location reports latitude and longitude of zero.
                double latitude = 0;
                double longitude = 0;
                if (pt.Location != null)
                {
                    latitude = pt.Location.Latitude;
                    longitude = pt.Location.Longitude;
                }

                latitudeOutput.Append(new GH_Number(latitude), path);
                longitudeOutput.Append(new GH_Number(longitude), path);
                continentOutput.Append(new GH_String(pt.Continent), path);

                planNamesOutput.Append(new GH_String(pt.Name), path);

                // True only when the visibility equals the public constant; any other value,
                // including null, gives false.
                publicPlanOutput.Append(new GH_Boolean(pt.Visibility == PlanTemplate.VisibilityPublic), path);

                // Indented output with null members left out gives one readable JSON string per
                // branch.
                var jsonSettings = new JsonSerializerSettings();
                jsonSettings.Formatting = Formatting.Indented;
                jsonSettings.NullValueHandling = NullValueHandling.Ignore;
                // the template in the envelope of a generate-plan result, which Plan Template Geometry reads
                string json = JsonConvert.SerializeObject(new GeneratePlanResult { PlanTemplate = pt }, jsonSettings);
                jsonOutput.Append(new GH_String(json), path);
            }

            /// <summary>
            /// The copy gets only the parent; its inputs start at their defaults until GetData runs
            /// on it.
            /// </summary>
            public override WorkerInstance Duplicate()
            {
                return new PlanLibraryWorker(Parent);
            }

            /// <summary>
            /// Load and Organization are found by index, Tags by name; all three come from the
            /// parent's inputs for this solution.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                DA.GetData(Params.IndexOfInputParam(loadName), ref loadInput);
                DA.GetDataList(tagsName, tagsListInput);
                DA.GetData(Params.IndexOfInputParam(organizationName), ref organizationInput);
            }

            private readonly GH_Structure<GH_Curve> planBoundsOutput = new GH_Structure<GH_Curve>();
            private readonly GH_Structure<GH_Curve> wallsOutput = new GH_Structure<GH_Curve>();
            private readonly GH_Structure<GH_Number> wallWidthsOutput = new GH_Structure<GH_Number>();
            private readonly GH_Structure<GH_Curve> spaceDividersOutput = new GH_Structure<GH_Curve>();
            private readonly GH_Structure<GH_Plane> transitionPlanesOutput = new GH_Structure<GH_Plane>();
            private readonly GH_Structure<GH_Number> transitionWidthsOutput = new GH_Structure<GH_Number>();
            private readonly GH_Structure<GH_String> transitionTypesOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_Plane> windowPlanesOutput = new GH_Structure<GH_Plane>();
            private readonly GH_Structure<GH_Number> windowWidthsOutput = new GH_Structure<GH_Number>();
            private readonly GH_Structure<GH_String> windowTypesOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_Curve> spacesBoundsOutput = new GH_Structure<GH_Curve>();
            private readonly GH_Structure<GH_String> spaceBoundsNamesOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_Curve> constraintsOutput = new GH_Structure<GH_Curve>();
            private readonly GH_Structure<GH_String> tagsOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_Number> latitudeOutput = new GH_Structure<GH_Number>();
            private readonly GH_Structure<GH_Number> longitudeOutput = new GH_Structure<GH_Number>();
            private readonly GH_Structure<GH_String> continentOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_String> planNamesOutput = new GH_Structure<GH_String>();
            private readonly GH_Structure<GH_Boolean> publicPlanOutput = new GH_Structure<GH_Boolean>();
            private readonly GH_Structure<GH_String> jsonOutput = new GH_Structure<GH_String>();

            /// <summary>
            /// Each tree is written to the output found by its name, passing the whole branch
            /// structure built during DoWork.
            /// </summary>
            public override void SetData(IGH_DataAccess DA)
            {
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(planBoundsName), planBoundsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(wallsName), wallsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(wallWidthsName), wallWidthsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(spaceDividersName), spaceDividersOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(transitionPlanesName), transitionPlanesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(transitionWidthName), transitionWidthsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(transitionTypesName), transitionTypesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(windowPlanesName), windowPlanesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(windowWidthsName), windowWidthsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(windowTypesName), windowTypesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(spacesBoundsName), spacesBoundsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(spaceBoundsNamesName), spaceBoundsNamesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(constraintsName), constraintsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(tagsName), tagsOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(latitudeName), latitudeOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(longitudeName), longitudeOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(continentName), continentOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(namesName), planNamesOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(publicPlanName), publicPlanOutput);
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(jsonName), jsonOutput);
            }

            /// <summary>
            /// A polyline of n points gives n minus one segments, so a closed square stored as five
            /// points gives four lines; each Finch polyline is converted to Rhino, optionally
            /// transformed in place, then split.
            /// </summary>
            private List<GH_Curve> FinchToGH_Curve(Polygon finchPolygon, Transform? rTransform = null)
            {
                var result = new List<GH_Curve>();
                foreach (var borderEdge in finchPolygon.Polylines)
                {

                    var rhinoPolyline = GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(borderEdge) as Polyline;

                    // The transform is applied to the whole polyline before splitting, so every
                    // segment gets the same placement.
                    if (rTransform.HasValue)
                        rhinoPolyline.Transform(rTransform.Value);

                    for (int j = 0; j < rhinoPolyline.Count - 1; j++)
                    {
                        Polyline pl = new Polyline(new[] {
                            rhinoPolyline[j],
                            rhinoPolyline[j + 1],
                        });
                        result.Add(new GH_Curve(pl.ToPolylineCurve()));
                    }
                }
                return result;
            }

            // geometryType is "simple" for real walls and "none" for space dividers.
            private List<GH_Curve> FinchToGH_Curve(WallGuides wallGuides, string geometryType)
            {
                var result = new List<GH_Curve>();
                foreach (var guidePair in wallGuides.Guides)
                {
                    if (guidePair.Value.Type.Type != geometryType)
                        continue;

                    // int.Parse throws a FormatException when a key is not a whole number, which
                    // stops the load.
                    int edgeIndex = int.Parse(guidePair.Key);
                    // Edges is a two-column table: column 0 holds the origin vertex index and
                    // column 1 the target vertex index.
                    int origin = wallGuides.EdgeGraph.Edges[edgeIndex, 0];
                    int target = wallGuides.EdgeGraph.Edges[edgeIndex, 1];

                    double[] originVertex = wallGuides.EdgeGraph.Vertices[origin];
                    double[] targetVertex = wallGuides.EdgeGraph.Vertices[target];

                    var vertices = new[] { ToRhinoPoint(originVertex), ToRhinoPoint(targetVertex) };
                    var line = new PolylineCurve(vertices);
                    result.Add(new GH_Curve(line));
                }
                return result;
            }

            /// <summary>
            /// The array must hold at least three values, read as x, y and z.
            /// </summary>
            private Point3d ToRhinoPoint(double[] point)
            {
                return new Point3d(point[0], point[1], point[2]);
            }

            private Vector3d ToRhinoVector(double[] direction)
            {
                return new Vector3d(direction[0], direction[1], direction[2]);
            }
        }
    }
}
