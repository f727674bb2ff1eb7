using System;
using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Finch;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperTypes;
using Geometry = Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using GrasshopperAsyncComponent;
using System.Threading.Tasks;
using System.Security.Policy;
using Rhino;
using System.Globalization;
using System.Drawing;

namespace Finch.GrasshopperComponents
{
    /// <summary>
    /// Uploads one plan template per Walls branch. Every other tree input is read at the matching
    /// path, as the help text explains.
    /// </summary>
    public class PlanLibraryUploadComponent : FinchSendAsyncComponent
    {
        public static readonly string planBoundsName = "Plan Bounds";
        public static readonly string planBoundsConstraintsName = "Plan Bounds Constraints";
        public static readonly string wallsName = "Walls";
        public static readonly string wallWidthsName = "Wall Width";
        public static readonly string wallsConstraintsName = "Walls Constraints";
        public static readonly string spaceDividersName = "Space Dividers";
        public static readonly string spaceDividersConstraintsName = "Space Divider Constraints";
        public static readonly string transitionsName = "Transitions";
        public static readonly string windowsName = "Windows";
        public static readonly string spacesBoundsName = "Space Bounds";
        public static readonly string spaceBoundsNamesName = "Space Bounds Names";
        public static readonly string spaceBoundsClassesName = "Space Bounds Classes";
        public static readonly string programsName = "Program";
        public static readonly string tagsName = "Tags";
        public static readonly string latitudeName = "Latitude";
        public static readonly string longitudeName = "Longitude";
        public static readonly string continentName = "Continent";
        public static readonly string namesName = "Name";
        public static readonly string organizationName = "Organization";
        public static readonly string publicPlanName = "Public";
        public static readonly string sendName = "Send";
        /// <summary>
        /// Compared against the lower-cased class text, so entries here must stay lower case.
        /// </summary>
        public static readonly string[] validSpaceClasses = { "none", "bathroom", "bedroom", "corridor", "elevator", "kitchen", "stairs", "storage" };
        /// <summary>
        /// Used when Wall Width gives nothing for a template or an item does not parse as a number.
        /// </summary>
        public static readonly double defaultWallWidth = 120;

        protected override string ComponentHelp
        {
            get
            {
                return "<b>Matching</b><br/>" +
                    "The strictest component in the plugin. The Walls tree drives the upload, one branch per plan template, and almost every other input is read at that <i>same</i> branch path with no fallback. Build the whole set of inputs with one tree structure and do not graft or flatten any of them individually.<br/>" +
                    "<br/>" +
                    "Only three inputs are forgiving: Wall Widths, Tags and Programs fall back to their single branch when they have just one, so one wall width or one tag list can cover every template.<br/>" +
                    "<br/>" +
                    "A missing branch in Names is not reported as a tree problem: it surfaces as a bare \"Object reference not set to an instance of an object\". If you see that, check that Names covers every branch of Walls before looking anywhere else.<br/>" +
                    "<br/>" +
                    "<b>Constraints</b><br/>" +
                    "The Constraints inputs mark geometry that must not stretch when Finch fits the template into a building. They pair item for item with the geometry they belong to: Bounds Constraints with Plan Bounds, Walls Constraints with Walls, Space Dividers Constraints with Space Dividers.<br/>" +
                    "<br/>" +
                    "<b>Scope</b><br/>" +
                    "Leave Organization blank to upload to your personal library. Public defaults to false; setting it true publishes the template to the shared Finch library for everyone.<br/>" +
                    "<br/>" +
                    "Uploading always creates new templates; it does not update existing ones.";
            }
        }

        public PlanLibraryUploadComponent() : base("Plan Library Upload", "Plan Library Up", "Creates plan templates in your personal or organization library from Rhino geometry", "Finch", FinchCategories.Libraries.ToString()) {
            BaseWorker = new PlanLibraryUploadWorker(this);
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("6078d99e-949a-4349-8a63-59aa33466f45"); }
        }

        public override string SendName
        {
            get
            {
                return sendName;
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library_upload.png");
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager) {

            pManager.AddGeometryParameter(planBoundsName, "PB", "Bounds of the plan (Closed curve)", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(planBoundsConstraintsName, "PBC", "Bounds constraints", GH_ParamAccess.tree);

            pManager.AddGeometryParameter(wallsName, "W", "Wall lines inside the plan. Drives the matching: one branch per plan template, and the other inputs are read at these branch paths", GH_ParamAccess.tree);
            pManager.AddTextParameter(wallWidthsName, "WW", string.Format("Width of the walls(default {0}mm)", defaultWallWidth), GH_ParamAccess.tree);
            pManager.AddBooleanParameter(wallsConstraintsName, "WC", "true if the wall is constrainted (can't stretch)", GH_ParamAccess.tree);

            pManager.AddGeometryParameter(spaceDividersName, "SD", "SpaceDividers inside the plan (Lines)", GH_ParamAccess.tree);
            pManager.AddBooleanParameter(spaceDividersConstraintsName, "SDC", "true if the space divider is constrained (can't stretch)", GH_ParamAccess.tree);

            pManager.AddGeometryParameter(transitionsName, "Tr", "Optional. Doors from the Transition component", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(windowsName, "Win", "Optional. Windows from the Window component", GH_ParamAccess.tree);

            pManager.AddGeometryParameter(spacesBoundsName, "SB", "Bounds for the spaces in the Plan (Closed Curves)", GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceBoundsNamesName, "SBN", "Names of the Space Bounds", GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceBoundsClassesName, "SBC", "Finch Classes of the SpaceBounds (Valid classes are None, bathroom, bedroom, corridor, elevator, kitchen, stairs, storage)", GH_ParamAccess.tree);

            pManager.AddTextParameter(programsName, "P", "Optional. Program to assign to each template. A single branch covers every template", GH_ParamAccess.tree);
            pManager.AddTextParameter(tagsName, "Ta", "Optional. Tags to attach. A single branch covers every template", GH_ParamAccess.tree);

            pManager.AddNumberParameter(latitudeName, "La", "Latitude of the plan", GH_ParamAccess.tree);
            pManager.AddNumberParameter(longitudeName, "Lo", "Longitude of the plan", GH_ParamAccess.tree);
            pManager.AddTextParameter(continentName, "Co", "Optional. Continent tag for the plan template", GH_ParamAccess.tree);

            pManager.AddTextParameter(namesName, "N", "Names for the PlanTemplates", GH_ParamAccess.tree);

            pManager.AddTextParameter(organizationName, "O", "Optional. Organization to upload to; leave blank for your personal library", GH_ParamAccess.item);
            pManager.AddBooleanParameter(publicPlanName, "Pub", "Optional. True publishes the template to the shared Finch library for everyone. Default false", GH_ParamAccess.item);

            // Plan Bounds, Walls and Names stay required; every other input may be left empty.
            Params.Input[Params.IndexOfInputParam(planBoundsConstraintsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(wallWidthsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(wallsConstraintsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(spaceDividersName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(spaceDividersConstraintsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(transitionsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(windowsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(spacesBoundsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(spaceBoundsNamesName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(spaceBoundsClassesName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(programsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(tagsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(latitudeName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(longitudeName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(continentName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(publicPlanName)].Optional = true;

            // Called last so the base component's own inputs follow the ones registered here.
            base.RegisterInputParams(pManager);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        /// <summary>
        /// Collects all input trees in GetData, then builds and uploads each template in DoWork.
        /// </summary>
        internal class PlanLibraryUploadWorker : FinchSendAsyncWorker
        {
            string organization = "";
            bool publicPlan = false;

            private GH_Structure<IGH_GeometricGoo> planBoundsGeometry;
            private GH_Structure<GH_Boolean> planBoundsConstraints;
            private GH_Structure<IGH_GeometricGoo> wallGeometry;
            private GH_Structure<GH_String> wallWidths;
            private GH_Structure<GH_Boolean> wallConstraints;
            private GH_Structure<IGH_GeometricGoo> spaceDividersGeometry;
            private GH_Structure<GH_Boolean> spaceDividersConstraints;
            private GH_Structure<IGH_GeometricGoo> transitionTypes;
            private GH_Structure<IGH_GeometricGoo> windowTypes;
            private GH_Structure<IGH_GeometricGoo> spaceBoundsGeometry;
            private GH_Structure<GH_String> spaceBoundsNames;
            private GH_Structure<GH_String> spaceBoundsClasses;
            private GH_Structure<GH_String> programs;
            private GH_Structure<GH_String> tags;
            private GH_Structure<GH_Number> latitudes;
            private GH_Structure<GH_Number> longitudes;
            private GH_Structure<GH_String> continents;
            private GH_Structure<GH_String> names;

            double workDone = 0;

            public PlanLibraryUploadWorker(GH_Component _parent) : base(_parent) { }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {   
                base.DoWork(ReportProgress, Done);
                // Nothing is tracked or uploaded unless the base worker found Send set.
                if (!sendData) return;

                AnalyticsHelper.Track("gh_plan_library_upload", null);

                ReportProgress(Id, 0.0);
                var parent = Parent as PlanLibraryUploadComponent;
                // Clears statuses from the previous run before this run registers new action ids.
                parent.ActionIdStatus.Clear();
                try
                {
                    foreach (var path in wallGeometry.Paths) {
                        // Walls drives the loop, so every other input is looked up at this same
                        // path.
                        var wallLines = wallGeometry.get_Branch(path) as List<IGH_GeometricGoo>;
                        var wallWidthList = wallWidths.get_Branch(path) as List<GH_String>;
                        // A path missing from a single-branch Wall Width tree falls back to only
                        // the first item of that branch, not the whole branch. An empty tree, or
                        // an empty branch at this path, falls back to the default width.
                        if (wallWidthList == null && wallWidths.Branches.Count == 1) {
                            wallWidthList = new List<GH_String>() { wallWidths.get_FirstItem(true) };
                        } else if (wallWidths.Branches.Count == 0 || wallWidthList?.Count == 0) {
                            wallWidthList = new List<GH_String>() { new GH_String(defaultWallWidth.ToString()) };
                        }
                        var bounds = planBoundsGeometry.get_Branch(path) as List<IGH_GeometricGoo>;
                        var spaceDividers = spaceDividersGeometry.get_Branch(path) as List<IGH_GeometricGoo>;
                        var tagList = GetOneOrList(tags, path);
                        var spaceNamesList = spaceBoundsNames.get_Branch(path) as List<GH_String>;
                        var spaceClassesList = spaceBoundsClasses.get_Branch(path) as List<GH_String>;
                        var programsList = GetOneOrList(programs, path);
                        var finchNamesList = names.get_Branch(path) as List<GH_String>;

                        PlanTemplate planTemplate = new PlanTemplate() {
                            Walls = new List<WallTemplate>(),
                            Name = finchNamesList[0].Value,
                            Constraints = new List<Finch.Api.Constraint>(),
                            MeasurementSystem = GetMeasurementSystem()
                        };

                        // Create Bounds
                        if (bounds.Count > 0) {
                            var points = GrasshopperHelper.ToFinchGeometries(bounds);

                            // There is a problem with bounds and closed polycurves. When Rhino serializes it generates
                            // the first point twice causing and invalid polygon. This is a hack to create the same
                            // curve with the supbarts joined. It should be fixed in Rhino SDK

                            var boundsCurves = new List<Rhino.Geometry.Curve>();

                            foreach (var boundsGoo in bounds) {
                                if (boundsGoo is GH_Curve) {
                                    boundsCurves.Add(((GH_Curve)boundsGoo).Value);
                                }
                            }
                            // Only GH_Curve items take part in the join, and the resulting array
                            // of joined curves becomes the polygon's points.
                            var joinedCurve = Rhino.Geometry.Curve.JoinCurves(boundsCurves);
                            var finchPlanBounds = GrasshopperHelper.ToFinchGeometries(joinedCurve);
                            planTemplate.Bounds = new Finch.Api.Geometry.Polygon(finchPlanBounds.ToArray());
                            var boundsConstraintsList = planBoundsConstraints.get_Branch(path) as List<GH_Boolean>;
                            // Bounds Constraints pair item for item with the raw bounds curves,
                            // not with the joined polygon.
                            planTemplate.Constraints.AddRange(GetConstraints(boundsConstraintsList, bounds));
                        }

                        // Create SubContainers
                        var ids = new Dictionary<string, string>();
                        planTemplate.SubContainers = new List<PlanContainer>();
                        var count = 0;
                        var subContainersGeometries = spaceBoundsGeometry.get_Branch(path) as List<IGH_GeometricGoo>;
                        if (subContainersGeometries != null) {
                            // Cast requires every item in the branch to be a GH_Curve or null; any
                            // other goo type throws here.
                            foreach (var line in subContainersGeometries.Cast<GH_Curve>()) {
                                var subContainerName = "";
                                var subContainerClass = "None";
                                // every space takes the name and class at its own index, skipped or not
                                var spaceIndex = count++;
                                if (spaceNamesList != null && spaceIndex < spaceNamesList.Count && spaceNamesList[spaceIndex] != null)
                                    subContainerName = spaceNamesList[spaceIndex].Value;

                                if (spaceClassesList != null && spaceIndex < spaceClassesList.Count && spaceClassesList[spaceIndex] != null) {
                                    subContainerClass = spaceClassesList[spaceIndex].Value;
                                    // Classes are matched in lower case. An unsupported class
                                    // drops the whole space from the upload rather than uploading
                                    // it without a class.
                                    if (!validSpaceClasses.Contains(subContainerClass.ToLower())) {
                                        GrasshopperHelper.Debug("Unsupported Space Class" + subContainerClass + " in Path " + path);
                                        continue;
                                    }
                                }
                                // Null entries and curves that are not polylines are skipped only
                                // after their name and class slot has been consumed.
                                if (line == null || !line.Value.IsPolyline()) continue;
                                
                                var finchGeometry = GeometryHelper.ToFinchGeometry(line.Value.ToPolyline());
                                var subContainer = new PlanContainer
                                {
                                    Bounds = new Geometry.Polygon(finchGeometry as Geometry.Polyline),
                                    SpaceTypeId = subContainerName.ToLower(),
                                };
                                planTemplate.SubContainers.Add(subContainer);

                                // The first class seen for a name wins. A later space with the
                                // same name but a different class does not change its space type.
                                if (!ids.ContainsKey(subContainerName)) ids.Add(subContainerName, subContainerClass);
                            }
                        }
                        foreach (var id in ids.Keys)
                        {
                            // Spaces without a name get no space type, although their container is
                            // still uploaded with an empty SpaceTypeId.
                            if (id == "") { continue; }
                            var newSpaceType = new SpaceType()
                            {
                                Id = id.ToLower(),
                                DisplayName = id,
                                Color = "#DDFFCC"
                            };
                            // The "None" default leaves Class unset on the space type.
                            if (ids[id] != "None") newSpaceType.Class = ids[id];
                            planTemplate.SpaceTypes.Add(newSpaceType);
                        }                            

                        // Create Transitions
                        var transitionsFinch = new List<Transition>();
                        var transitions = transitionTypes.get_Branch(path) as List<IGH_GeometricGoo>;
                        if (transitions != null) 
                        {
                            TransitionType transitionType;
                            foreach (var gooTransition in transitions) 
                            {
                                // Only TransitionType goo is taken; any other item in the branch
                                // is dropped without a message.
                                if (gooTransition is TransitionType) 
                                {
                                    transitionType = (TransitionType)gooTransition;
                                    if (transitionType.Value != null) transitionsFinch.Add(transitionType.Value.Transition);
                                }
                            }
                        }
                        planTemplate.Transitions = transitionsFinch;


                        // Create Windows
                        var windowsFinch = new List<Window>();
                        var windows = windowTypes.get_Branch(path) as List<IGH_GeometricGoo>;
                        if (windows != null)
                        {
                            WindowType windowType;
                            foreach (var gooWindow in windows)
                            {
                                // Only WindowType goo is taken; any other item in the branch is
                                // dropped without a message.
                                if (gooWindow is WindowType)
                                {
                                    windowType = (WindowType)gooWindow;
                                    if (windowType.Value != null) windowsFinch.Add(windowType.Value.Window);
                                }
                            }
                        }
                        planTemplate.Windows = windowsFinch;


                        // Create Walls
                        planTemplate.WallGuides = new WallGuides();
                        List<int[]> pathsEdges = new List<int[]>();
                        Dictionary<string, WallGuideGeometry> pathsGuides = new Dictionary<string, WallGuideGeometry>();;
                        Dictionary<Point3d, int> index = new Dictionary<Point3d, int>();
                        int iLine = 0;

                        foreach (var goo in wallLines) {
                            if (goo is GH_Curve) {
                                var line = ((GH_Curve)goo).Value;
                                var ptStart = line.PointAtStart;
                                var ptEnd = line.PointAtEnd;
                                // Endpoints are merged by exact Point3d equality, so walls that
                                // meet share one vertex index. Points that differ by any tolerance
                                // stay separate vertices. Indexes are handed out in insertion
                                // order, so they always run densely from 0 to Count-1.
                                if (!index.ContainsKey(ptStart)) index.Add(ptStart, index.Count);
                                if (!index.ContainsKey(ptEnd)) index.Add(ptEnd, index.Count);

                                pathsEdges.Add(new int[] { index[ptStart], index[ptEnd] });

                                // Clamps the width index so the last width repeats for every extra
                                // wall. For example, with 3 widths and 5 walls, walls 3 and 4 both
                                // use the width at index 2.
                                if (iLine >= wallWidthList.Count) iLine = wallWidthList.Count - 1;
                                double width;
                                // InvariantCulture makes "120.5" parse the same under any locale.
                                // NumberStyles.Number also accepts group separators, so "1,200"
                                // becomes 1200. Any text that does not parse falls back to the
                                // default width.
                                var res = double.TryParse(wallWidthList[iLine].ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out width);
                                    if (!res) width = defaultWallWidth;
                                // The guide key is the edge's row index as a string, so guide "3"
                                // describes row 3 of EdgeGraph.Edges.
                                pathsGuides.Add((pathsEdges.Count - 1).ToString(), new WallGuideGeometry() { Type = new GeometryType() { Type = "simple", Width = width } });
                            } 
                            else {
                                // The wall is left out of the graph, but the upload of this
                                // template continues.
                                GrasshopperHelper.WriteError("Unsupported geometry in Upload Plan Template " + goo.GetType().ToString());
                            }
                            // Advances for every item, including rejected non-curve ones, so each
                            // wall keeps the width at its own position.
                            iLine++;
                        }
                        var wallConstraintsList = wallConstraints.get_Branch(path) as List<GH_Boolean>;
                        if (wallConstraintsList != null) {
                            // Only the wall constraints branch at this path is used. The flags
                            // pair by index with the wall items, including any that were rejected
                            // above.
                            planTemplate.Constraints.AddRange(GetConstraints(wallConstraintsList, wallLines));
                        }
                        var spaceDividersConstraintsList = spaceDividersConstraints.get_Branch(path) as List<GH_Boolean>;
                        if (spaceDividersConstraintsList != null) {
                            planTemplate.Constraints.AddRange(GetConstraints(spaceDividersConstraintsList, spaceDividers));
                        }
                        if (spaceDividers != null)
                        foreach (var goo in spaceDividers) 
                        { 
                            if (goo is GH_Curve) 
                            { 
                                var line = (GH_Curve)goo;
                                var ptStart = line.Value.PointAtStart;
                                var ptEnd = line.Value.PointAtEnd;
                                // Space dividers reuse the same vertex dictionary as the walls, so
                                // a divider ending on a wall endpoint connects to that wall's
                                // vertex in the edge graph.
                                if (!index.ContainsKey(ptStart)) index.Add(ptStart, index.Count);
                                if (!index.ContainsKey(ptEnd)) index.Add(ptEnd, index.Count);

                                pathsEdges.Add(new int[] { index[ptStart], index[ptEnd] });

                                // Divider edges are appended after all wall edges and get type
                                // "none" with no width. Their guide key is still the edge row
                                // index.
                                pathsGuides.Add((pathsEdges.Count - 1).ToString(), new WallGuideGeometry() { Type = new GeometryType() { Type = "none" } });
                            }
                            else
                            {
                                GrasshopperHelper.WriteError("Unsupported geometry in Upload Plan Template " + goo.GetType().ToString());
                            }
                        }

                        planTemplate.WallGuides.Guides = pathsGuides;
                        // Row i holds the two vertex indexes of edge i, in the order the edges
                        // were added.
                        planTemplate.WallGuides.EdgeGraph.Edges = new int[pathsEdges.Count,2];
                        for (var iEdge=0;iEdge<pathsEdges.Count();iEdge++)
                        {
                            planTemplate.WallGuides.EdgeGraph.Edges[iEdge, 0] = pathsEdges[iEdge][0];
                            planTemplate.WallGuides.EdgeGraph.Edges[iEdge, 1] = pathsEdges[iEdge][1];
                        }
                        planTemplate.WallGuides.EdgeGraph.Vertices = new double[index.Count][];
                        // Dictionary enumeration order is not guaranteed, so vertices are placed
                        // by their assigned index rather than in key order. This keeps the edge
                        // pairs pointing at the right coordinates.
                        var pts = new Point3d[index.Count];
                        foreach (var pt in index.Keys)
                        {
                            pts[index[pt]]=pt;
                        }
                        var ipt = 0;
                        foreach (var point in pts) {
                            planTemplate.WallGuides.EdgeGraph.Vertices[ipt] = new double[3];
                            planTemplate.WallGuides.EdgeGraph.Vertices[ipt][0] = pts[ipt].X;
                            planTemplate.WallGuides.EdgeGraph.Vertices[ipt][1] = pts[ipt].Y;
                            planTemplate.WallGuides.EdgeGraph.Vertices[ipt][2] = pts[ipt].Z;
                            ipt++;
                        }

                        // Create Programs
                        if (programsList != null && programsList.Count > 0)
                        {
                            var programNames = programsList.Select(ghs => ghs.Value);
                            var programsFinch = new List<Program>();
                            if (programNames != null && programNames.Count() > 0)
                            {
                                foreach (string name in programNames)
                                {
                                    // A fresh GUID is made on every upload, so the same program
                                    // name gets a different Id in each template.
                                    programsFinch.Add(new Finch.Api.Program() { DisplayName = name, Id = Guid.NewGuid().ToString(), Color = "#ffffff" });
                                }
                                if (programsFinch.Count > 0) planTemplate.Programs = programsFinch;
                            }
                        }

                        // Create Tags
                        if (tagList != null)
                            foreach (GH_String ghs in tagList)
                                planTemplate.Tags.Add(ghs.Value);

                        // Create Location
                        var latList = latitudes.get_Branch(path) as List<GH_Number>;
                        // Only the first latitude and first longitude of the branch are used, and
                        // both are needed to set a location.
                        if (latList != null && latitudes.Branches.Count>0 )
                        {
                            var longList = longitudes.get_Branch(path) as List<GH_Number>;
                            if (longList != null && latList.Count > 0 && longList.Count > 0)
                            {
                                var location = new Location(latList[0].Value, longList[0].Value);
                                planTemplate.Location = location;
                            }
                        }

                        // Create Continent
                        var continentList = continents.get_Branch(path) as List<GH_String>;
                        if (continentList != null && continentList.Count>0)
                        {
                            // Only the first continent in the branch is used.
                            planTemplate.Continent = continentList[0].Value;
                        }

                        // Set Visibility
                        if (publicPlan) planTemplate.Visibility = PlanTemplate.VisibilityPublic;
                        else planTemplate.Visibility = PlanTemplate.VisibilityPrivate;

                        Task<string> task;
                        // An empty organization sends the template to the user's personal library.
                        if (organization == "")
                        {
                            task = SyncHelper.UploadPlanTemplateUser(planTemplate, RhinoHelper.PluginConfig);
                        }
                        else task = SyncHelper.UploadPlanTemplate(planTemplate, organization, RhinoHelper.PluginConfig);

                        // Uploads run one after another, blocking this worker thread. A failure on
                        // one path ends the loop, so later templates are not uploaded.
                        task.Wait();
                        // Stores the id the service returned for this upload.
                        parent.RegisterActionId(task.Result, 1);

                        workDone += 1.0;
                        // Progress is the fraction of Walls paths done; with 4 paths, finishing
                        // the second reports 0.5.
                        ReportProgress(Id, workDone / wallGeometry.Paths.Count);

                    }
                }
                catch (AggregateException e)
                {
                    // Task.Wait wraps upload failures, so each inner message is reported
                    // separately.
                    foreach (var ex in e.InnerExceptions)
                    {
                        parent.AddError(ex.Message, GH_RuntimeMessageLevel.Error);
                    }
                }
                catch (Exception e)
                {
                    parent.AddError(e.Message, GH_RuntimeMessageLevel.Error);
                }
                finally
                {
                    // Runs on success and on error alike, so the async component always leaves its
                    // working state.
                    Done("UploadPlanTemplate:All done");
                }
            }

            string GetMeasurementSystem()
            {
                var unitSystem = RhinoDoc.ActiveDoc?.ModelUnitSystem;
                // With no active document the value is null and falls to "metric". Only feet and
                // inches count as imperial.
                return ((unitSystem == UnitSystem.Feet) || (unitSystem == UnitSystem.Inches)) ? "imperial" : "metric";
            }

            /* Gets one list by either getting directly the path or returning and item from a single list if there is only one */
            static List<GH_String> GetOneOrList(GH_Structure<GH_String> ghStructure, GH_Path path)
            {
                var ghList = ghStructure.get_Branch(path) as List<GH_String>;
                // Returns the single branch whole when the path is missing or empty. With zero
                // branches, or two or more, a missing path yields null.
                if ((ghList==null || ghList.Count==0) && ghStructure.Branches.Count == 1)
                {
                    ghList = ghStructure.Branches.First();
                }
                return ghList;
            }

            IEnumerable<Constraint> GetConstraints(List<GH_Boolean> constraintsList, List<IGH_GeometricGoo> geometryList) {
                var result = new List<Constraint>();
                if (constraintsList == null) return result;
                for (var i=0; i<constraintsList.Count; i++) {
                    // Flag i pairs with geometry item i. False flags, flags beyond the end of the
                    // geometry list, and non-curve items produce no constraint.
                    if (!constraintsList[i].Value || i >= geometryList.Count) continue;
                    var goo = geometryList[i] as GH_Curve;
                    if (goo == null) continue;
                    var startPoint = goo.Value.PointAtStart;
                    var endPoint = goo.Value.PointAtEnd;
                    // Each constraint pins the distance between the curve's start and end points
                    // only. Intermediate points of a polyline are not included.
                    var vertices = new double[2][] { new double[] { startPoint.X, startPoint.Y, startPoint.Z }, new double[] { endPoint.X, endPoint.Y, endPoint.Z } };
                    var constraint = new Constraint()
                    {
                        Type = "verticesFixedDistance",
                        Vertices = vertices
                    };
                    result.Add(constraint);
                }
                return result;
            }

            public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
            {
                // A fresh worker with empty fields; GetData fills it before DoWork runs.
                return new PlanLibraryUploadWorker(Parent);
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params) {

                // Every input is found by its name, so reordering the registrations does not break
                // these reads.
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.planBoundsName), out planBoundsGeometry);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.planBoundsConstraintsName), out planBoundsConstraints);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.wallsName), out wallGeometry);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.wallWidthsName), out wallWidths);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.wallsConstraintsName), out wallConstraints);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.spaceDividersName), out spaceDividersGeometry);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.spaceDividersConstraintsName), out spaceDividersConstraints);

                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.transitionsName), out transitionTypes);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.windowsName), out windowTypes);

                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.spacesBoundsName), out spaceBoundsGeometry);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.spaceBoundsNamesName), out spaceBoundsNames);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.spaceBoundsClassesName), out spaceBoundsClasses);

                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.programsName), out programs);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.tagsName), out tags);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.latitudeName), out latitudes);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.longitudeName), out longitudes);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.continentName), out continents);
                DA.GetDataTree(Params.IndexOfInputParam(PlanLibraryUploadComponent.namesName), out names);

                // GetData leaves the ref untouched when the input has no data, so this reset keeps
                // a previous run's organization from carrying over.
                organization = "";

                DA.GetData(Params.IndexOfInputParam(PlanLibraryUploadComponent.organizationName), ref organization);
                DA.GetData(Params.IndexOfInputParam(PlanLibraryUploadComponent.publicPlanName), ref publicPlan);
                base.GetData(DA, Params);

            }

            public override void SetData(IGH_DataAccess DA) {}

        }
    }
}
