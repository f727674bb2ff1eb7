/*
 * Turns one generate-plan result, given as JSON text, into Rhino geometry and wrapped plan data
 * across eight outputs. SolveInstance deserializes the JSON, reusing the last parsed result when
 * it is handed the same string instance. It then walks the plan template's bounds, walls, space
 * containers, transitions, wall-guide edge graph and plan objects in turn, setting each output as
 * it goes. Static helpers do the conversions: GeometryToCurves keeps only polylines,
 * EdgeGraphToCurves builds one line per edge and sorts it with IsSeparatorGuide, ToPoint3d pads
 * short coordinates, and ResolveSpaceTypeName labels spaces. Null entries in any collection are
 * skipped rather than reported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;

using Rhino.Geometry;

namespace GrasshopperPlugin.Libraries
{
    public class PlanTemplateGeometryComponent : GH_Component
    {
        private static readonly string planTemplateInName = "Plan Template";
        private static readonly string boundsOutName = "Bounds";
        private static readonly string wallGuideEdgesOutName = "Walls - Centerlines";
        private static readonly string wallPolylinesOutName = "Walls - Polylines";
        private static readonly string separatorsOutName = "Separators";
        private static readonly string spaceBoundsOutName = "Space Bounds";
        private static readonly string spaceTypesOutName = "Space Types";
        private static readonly string doorsOutName = "Doors";
        private static readonly string planObjectsOutName = "Plan Objects";

        /// <summary>
        /// A single-entry cache of the last JSON string and its parsed result. It is replaced only
        /// after a parse that doesn't throw, so a parse failure keeps the previous pair.
        /// </summary>
        private string cachedJson;
        private GeneratePlanResult cachedResult;

        public override Guid ComponentGuid =>
            new Guid("7C3E8A41-5B2D-4F9E-A0C1-E84F7B23D9A6");

        protected override Bitmap Icon =>
            GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "<b>The generate-plan pipeline</b><br/>" +
            "Generate Plan submits a job and returns one JSON envelope per result, as a flat list. " +
            "Every other component in this category takes a <i>single</i> one of those envelopes and " +
            "decomposes it, so put a List Item between Generate Plan and this component, or graft so " +
            "each result is solved on its own branch.<br/><br/>" +
            "Plan Data gives the metadata, Plan Score the scores, Plan Template Geometry the Rhino " +
            "geometry. Plan Template Geometry then feeds Doors and Plan Objects.<br/><br/>" +
            "Nothing here reads or writes a variant: there is no Finch Data input and no upload. " +
            "Results are merged from the Finch public library, your own library and the organization " +
            "selected in the Finch panel, and each carries a library field saying which it came from. " +
            "An organisation must be selected in the Finch panel for Generate Plan to run at all.");

        public PlanTemplateGeometryComponent()
          : base("Plan Template Geometry", "Plan Geom",
              "Converts a generated plan template (JSON) into Rhino geometry: bounds, walls, spaces, " +
              "transitions, wall guides, separators, and constraints.",
              "Finch", FinchCategories.GeneratePlans.ToString())
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access makes SolveInstance run once per incoming string, and DA.Iteration
            // numbers those runs for the space tree paths.
            pManager.AddTextParameter(planTemplateInName, "PT",
                "Generate-plan result JSON (one element from the 'Plan Templates' output of 'Generate Plan').",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(boundsOutName, "B",
                "Outer plan boundary (and any holes) as polyline curves.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(wallPolylinesOutName, "WP",
                "Wall polylines from each wall template's MultiPolygon.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(wallGuideEdgesOutName, "WGE",
                "Wall-guide edges built from the EdgeGraph (one line per edge), excluding zero-width separators.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(separatorsOutName, "S",
                "Wall-guide edges whose guide has zero width (geometry type \"none\") - space separators rather than physical walls. Excluded from the 'Walls - Centerlines' output.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter(spaceBoundsOutName, "SB",
                "Sub-container (space) boundary curves, grouped one branch per space under each plan template: branch path is {template index; space index}.",
                GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceTypesOutName, "ST",
                "Space type name per space, branch path {template index; space index} matching 'Space Bounds'. 'Undefined' when no type is assigned; 'Unknown (id)' when the type id can't be resolved.",
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter(doorsOutName, "D",
                "Transitions (doors). Wire into the Doors component to extract geometry, type, width, and plane.",
                GH_ParamAccess.list);
            pManager.AddGeometryParameter(planObjectsOutName, "PO",
                "Plan object instances paired with their templates. Wire into the Plan Objects component to extract geometry, bounds, name, and plane.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string json = null;
            // Missing or whitespace-only input ends the solve with every output left unset.
            if (!DA.GetData(planTemplateInName, ref json) || string.IsNullOrWhiteSpace(json)) return;

            GeneratePlanResult result;
            // ReferenceEquals compares instances, not text. The same string object on a re-solve
            // reuses the parsed result, while equal text from a new string is parsed again. With
            // one cache entry, a list of three envelopes reparses on every iteration.
            if (ReferenceEquals(cachedJson, json))
            {
                result = cachedResult;
            }
            else
            {
                try
                {
                    // Passing GeometryBaseConverter lets the serializer build the Finch geometry
                    // values that the plan fields hold.
                    result = JsonConvert.DeserializeObject<GeneratePlanResult>(
                        json, new GeometryBaseConverter());
                }
                catch (Exception ex)
                {
                    Logging.CaptureException(ex);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Failed to parse generate-plan result JSON: {ex.Message}");
                    return;
                }

                // A null result is cached too, so the null check below also runs when the cache is
                // reused.
                cachedJson = json;
                cachedResult = result;
            }

            if (result == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Generate-plan result JSON deserialized to null.");
                return;
            }

            var plan = result.PlanTemplate;
            if (plan == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Generate-plan result has no plan template.");
                return;
            }

            // Plan bounds and wall polygons are converted without a transform; only space bounds
            // get one.
            DA.SetDataList(boundsOutName, GeometryToCurves(plan.Bounds));

            var allWallCurves = new List<Curve>();
            foreach (var wall in plan.Walls ?? Enumerable.Empty<WallTemplate>())
            {
                if (wall == null) continue;
                allWallCurves.AddRange(GeometryToCurves(wall.MultiPolygon));
            }
            DA.SetDataList(wallPolylinesOutName, allWallCurves);

            // Ids are compared case-insensitively, so "A1" and "a1" share an entry, and a later
            // duplicate overwrites an earlier one.
            var typeNamesById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var st in plan.SpaceTypes ?? Enumerable.Empty<SpaceType>())
            {
                if (st == null || string.IsNullOrEmpty(st.Id)) continue;
                typeNamesById[st.Id] = st.DisplayName;
            }

            var spaceCurveTree = new GH_Structure<GH_Curve>();
            var spaceTypeTree = new GH_Structure<GH_String>();
            // spaceIndex increases only for non-null containers, so skipped entries leave no gaps
            // in the branch numbering.
            int spaceIndex = 0;
            foreach (var container in plan.SubContainers ?? Enumerable.Empty<PlanContainer>())
            {
                if (container == null) continue;
                // The path is {solve iteration; space index}. For example, the second space of the
                // third input string goes to {2;1}.
                var path = new GH_Path(DA.Iteration, spaceIndex++);

                string typeName = ResolveSpaceTypeName(typeNamesById, container.SpaceTypeId);
                spaceTypeTree.Append(new GH_String(typeName), path);

                // A container transform is used only when it has exactly 16 values. Otherwise its
                // bounds are output as stored.
                var containerTransform = (container.Transform != null && container.Transform.Length == 16)
                    ? (Transform?)GeometryHelper.FinchToRhinoTransform(container.Transform)
                    : null;

                // Creating the branch even when a container yields no curves keeps Space Bounds
                // and Space Types on identical paths.
                spaceCurveTree.EnsurePath(path);
                foreach (var c in GeometryToCurves(container.Bounds, containerTransform))
                    spaceCurveTree.Append(new GH_Curve(c), path);
            }
            DA.SetDataTree(Params.IndexOfOutputParam(spaceBoundsOutName), spaceCurveTree);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypesOutName), spaceTypeTree);

            var transitionTypes = new List<TransitionType>();
            foreach (var transition in plan.Transitions ?? Enumerable.Empty<Transition>())
            {
                if (transition == null) continue;
                // Each transition is wrapped in the types the Doors component reads.
                transitionTypes.Add(new TransitionType(new GH_Transition(transition)));
            }
            DA.SetDataList(doorsOutName, transitionTypes);

            var wallEdgeCurves = new List<Curve>();
            var separatorEdgeCurves = new List<Curve>();
            // One pass over the edge graph fills both lists, so every valid edge lands in exactly
            // one of them.
            EdgeGraphToCurves(plan.WallGuides, wallEdgeCurves, separatorEdgeCurves);
            DA.SetDataList(wallGuideEdgesOutName, wallEdgeCurves);
            DA.SetDataList(separatorsOutName, separatorEdgeCurves);

            // Template ids are compared ordinally and case-sensitively, unlike space type ids. A
            // later duplicate replaces an earlier one.
            var templatesById = new Dictionary<string, FurnitureObject>(StringComparer.Ordinal);
            foreach (var template in plan.PlanObjectTemplates ?? Enumerable.Empty<FurnitureObject>())
            {
                if (template == null || string.IsNullOrEmpty(template.Id)) continue;
                templatesById[template.Id] = template;
            }

            var planObjectOutput = new List<PlanObjectType>();
            foreach (var inst in plan.PlanObjects ?? Enumerable.Empty<PlanObjectInstance>())
            {
                // An instance is dropped silently when its template id is null or unknown, its
                // location has fewer than 3 values, or its direction has fewer than 2. Because of
                // this, Plan Objects can be shorter than the plan's object list.
                if (inst?.PlanObjectTemplateId == null) continue;
                if (!templatesById.TryGetValue(inst.PlanObjectTemplateId, out var template)) continue;
                if (inst.Location == null || inst.Location.Length < 3) continue;
                if (inst.Direction == null || inst.Direction.Length < 2) continue;

                planObjectOutput.Add(new PlanObjectType(new GH_PlanObject(inst, template)));
            }
            DA.SetDataList(planObjectsOutName, planObjectOutput);
        }

        /// <summary>
        /// An empty id gives "Undefined". A known id with a non-empty name gives that name.
        /// Anything else gives "Unknown (id)": for example, an unlisted id k7 becomes "Unknown
        /// (k7)".
        /// </summary>
        private static string ResolveSpaceTypeName(
          Dictionary<string, string> nameById, string spaceTypeId)
        {
            if (string.IsNullOrEmpty(spaceTypeId)) return "Undefined";
            if (nameById.TryGetValue(spaceTypeId, out var name) && !string.IsNullOrEmpty(name))
                return name;
            return "Unknown (" + spaceTypeId + ")";
        }

        /// <summary>
        /// Returns an empty list for null geometry or when conversion doesn't produce a
        /// List&lt;object&gt;. Only Polyline items are kept, and each is transformed in place
        /// before it becomes a PolylineCurve.
        /// </summary>
        private static List<Curve> GeometryToCurves(Finch.Api.Geometry.GeometryBase geometry, Transform? rTransform = null)
        {
            var curves = new List<Curve>();
            if (geometry == null) return curves;
            if (Finch.RhinoHelper.ConvertFinchGeometryToRhinoGeometry(geometry, false) is List<object> rhinoList)
            {
                foreach (var lineObj in rhinoList)
                {
                    if (lineObj is Polyline polyline)
                    {
                        if (rTransform.HasValue) polyline.Transform(rTransform.Value);
                        curves.Add(polyline.ToPolylineCurve());
                    }
                }
            }
            return curves;
        }

        /// <summary>
        /// Edges is a two-dimensional array with one row per edge, whose first two columns are
        /// vertex indices. With missing data or fewer than two columns, both lists stay untouched.
        /// An edge with an out-of-range index is skipped, but later edges keep their row number i,
        /// so guide lookups stay aligned with rows.
        /// </summary>
        private static void EdgeGraphToCurves(
          WallGuides wallGuides,
          List<Curve> wallEdges,
          List<Curve> separatorEdges)
        {
            var edgeGraph = wallGuides?.EdgeGraph;
            if (edgeGraph?.Edges == null || edgeGraph.Vertices == null) return;
            if (edgeGraph.Edges.GetLength(1) < 2) return;

            var guides = wallGuides.Guides;
            int edgeCount = edgeGraph.Edges.GetLength(0);
            int vertexCount = edgeGraph.Vertices.Length;
            for (int i = 0; i < edgeCount; i++)
            {
                int v1Index = edgeGraph.Edges[i, 0];
                int v2Index = edgeGraph.Edges[i, 1];
                if (v1Index < 0 || v2Index < 0 || v1Index >= vertexCount || v2Index >= vertexCount) continue;

                var curve = new LineCurve(
                  ToPoint3d(edgeGraph.Vertices[v1Index]),
                  ToPoint3d(edgeGraph.Vertices[v2Index]));

                if (IsSeparatorGuide(guides, i)) separatorEdges.Add(curve);
                else wallEdges.Add(curve);
            }
        }

        /// <summary>
        /// Guides are keyed by the edge's row number as a decimal string, so edge 7 looks up "7". A
        /// missing guide or guide type counts as a wall. A width of zero or less, or the type
        /// "none" in any letter case, marks a separator.
        /// </summary>
        private static bool IsSeparatorGuide(Dictionary<string, WallGuideGeometry> guides, int edgeIndex)
        {
            if (guides == null) return false;
            if (!guides.TryGetValue(edgeIndex.ToString(), out var guide) || guide?.Type == null) return false;
            return guide.Type.Width <= 0 || string.Equals(guide.Type.Type, "none", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Missing coordinates default to 0, so [3, 4] becomes (3, 4, 0). A null or empty array
        /// gives the origin, and values beyond the third are ignored.
        /// </summary>
        private static Point3d ToPoint3d(double[] p)
        {
            if (p == null || p.Length == 0) return Point3d.Origin;
            double x = p[0];
            double y = p.Length > 1 ? p[1] : 0.0;
            double z = p.Length > 2 ? p[2] : 0.0;
            return new Point3d(x, y, z);
        }
    }
}
