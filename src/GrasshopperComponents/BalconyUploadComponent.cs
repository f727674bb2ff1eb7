/*
 * Builds one balcony upload for a variant from three kinds of input trees: story ids, closed
 * curves, and optional Space Type and Program names. GetData copies the input trees into the
 * worker's fields, records whether the curve input has any wires, and reads the model tolerance
 * before handing over to the base class. ConvertToVariantData then walks the Id tree path by path
 * and finds the curve branch for each story. It resolves the story's Space Type and Program names
 * against the project and turns its curves into polygons, producing one PlanBalcony per polygon.
 * The result is a single entry that maps stripped story ids to their balconies, or null with an
 * error when nothing can be uploaded.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Finch.GrasshopperComponents
{
    /// <summary>
    /// Uploads balcony curves onto the plan templates of a variant's stories.
    /// The upload work is done by a <see cref="BalconyUploadWorker"/>.
    /// </summary>
	public class BalconyUploadComponent : FinchUploader
	{
        /// <summary>
        /// Grasshopper identifies the component type by this Guid in saved definitions, so changing
        /// it stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8A5E14C7-3B62-4F09-8D71-2C93E60BA4D8");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.GH balcony upload.png");

        /// <summary>
        /// These names are used both to register the inputs and to look them up again with
        /// IndexOfInputParam, so each must match in both places.
        /// </summary>
        private static readonly string idsName = "Id";
        private static readonly string balconiesName = "Balconies";
        private static readonly string spaceTypeName = "Space Type";
        private static readonly string programName = "Program";
        /// <summary>
        /// Appended to both the Space Type and the Program descriptions, so the two inputs show the
        /// same padding and clearing note.
        /// </summary>
        private static readonly string assignmentHint =
            " One value per story, padded with the last one. Empty means unassigned" +
            " - and since an upload replaces the story's balconies outright, that also clears whatever was assigned in the web app.";

        protected override string ComponentHelp => @"<b>Matching</b><br/>The Id tree drives this component: one pass per Id branch, with Balconies read at that same branch path. Feed Id straight from the Story component's Id output.<br/><br/>This is the most forgiving of the upload components. A story with no matching curve branch reuses the <i>last</i> branch, which subsumes the common case of a single branch meant for every story. Note the difference from Window Upload, which refuses to pad and skips unmatched stories instead.<br/><br/>Within a branch the shape depends on how many ids it holds. One id, the shape the Story component produces, gives that story every curve in the branch, so it can carry several balconies. Several ids, from a flattened list, pair index-wise instead: story i gets curve i, padded with the last curve.<br/><br/><b>Geometry</b><br/>Curves must be closed; ones that cannot be closed are skipped with a warning rather than failing the upload. A curve inside another becomes a hole in it. Draw them outside the facade: overshooting into the building is fine, the backend cuts them back, which is why the Balcony component reads back a different outline than you sent.<br/><br/><b>Space Type and Program</b><br/>Both optional, and both must name something that already exists in the project; list them with the Space Types and Programs components. Leaving them empty means unassigned, and because an upload replaces a story's balconies outright, that also clears whatever was assigned in the Finch web app.<br/><br/>Disconnecting the curve input is treated as a mistake, not as an instruction to clear the balconies, so a loose wire will not wipe them.";

        public BalconyUploadComponent() : base(
            "Balcony Upload",
            "Balcony Up",
            "Uploads balcony curves to the plan templates of a variant's stories",
            "Finch",
            FinchCategories.Geometry.ToString())
		{
            // The worker holds the per-solve copies of the inputs and builds the payload;
            // Duplicate creates fresh workers from this same parent.
            BaseWorker = new BalconyUploadWorker(this);
		}

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Every input uses tree access because the matching works on branch paths, not on flat
            // lists.
            pManager.AddTextParameter(
                idsName,
                "ID",
                "Story ids from the Story component. Drives the matching: Balconies is read at these branch paths",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter(
                balconiesName,
                "B",
                "Closed curves for the balconies. One branch per story gives that story every curve in its branch; a flat list of stories pairs one curve per story instead. Short inputs reuse the last branch or curve. A curve inside another becomes a hole in it. Draw them outside the facade; overshooting into the building is fine, the backend cuts them back.",
                GH_ParamAccess.tree);
            // optional, an empty tree means unassigned
            pManager.AddTextParameter(
                spaceTypeName,
                "ST",
                "Space Type name, as listed by the Space Types component." + assignmentHint,
                GH_ParamAccess.tree);
            pManager.AddTextParameter(
                programName,
                "P",
                "Program name, as listed by the Programs component." + assignmentHint,
                GH_ParamAccess.tree);

            // The base class adds its own inputs after these four, so their indices are never
            // hard-coded and are always looked up by name.
            base.RegisterInputParams(pManager);

            // Optional is set after registration by name lookup, so later shifts in parameter
            // order do not affect which inputs are marked optional.
            Params.Input[Params.IndexOfInputParam(spaceTypeName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(programName)].Optional = true;
        }

        /// <summary>
        /// The upload itself. Produces a single entry that maps each story id to the balconies
        /// that story should end up with.
        /// </summary>
        public class BalconyUploadWorker : FinchUploaderWorker
        {
            /// <summary>
            /// Set from the wire count in GetData, so a disconnected input can be told apart from
            /// one that is connected but delivers no data.
            /// </summary>
            private bool curveInputConnected;
            /// <summary>
            /// Each GetData replaces these trees; they start empty so ConvertToVariantData never
            /// sees a null tree.
            /// </summary>
            private GH_Structure<GH_String> ids = new GH_Structure<GH_String>();
            private GH_Structure<GH_Curve> balconies = new GH_Structure<GH_Curve>();
            private GH_Structure<GH_String> spaceTypes = new GH_Structure<GH_String>();
            private GH_Structure<GH_String> programs = new GH_Structure<GH_String>();
            // model units, read in GetData
            private double tolerance = 0.001;

            public BalconyUploadWorker(GH_Component parent) : base(parent) { }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                BalconyUploadComponent component = Parent as BalconyUploadComponent;

                // A disconnected curve input aborts before anything is built, so a loose wire
                // never becomes an upload that replaces the balconies with nothing.
                if (!curveInputConnected)
                {
                    component.Errors.Add(("No curves connected, connect closed curves to set the balconies", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                // Story ids carry a variant prefix; only ids that start with this branch's prefix
                // are used, so ids belonging to other variants are ignored here.
                string variantIdPrefix = GetVariantIdPrefix(branchPath);

                // Resolve names against the current project once per upload, not once per curve.
                Project project = GetProject(branchPath);

                // Counts only the stories that are accepted, across all Id branches; it selects
                // the value from the last option branch when a story has no option branch of its
                // own.
                int storyOrdinal = 0;
                // Keyed by the stripped story id; the first occurrence of an id wins and later
                // duplicates are skipped.
                Dictionary<string, List<Finch.Api.PlanBalcony>> balconiesByStoryId = new Dictionary<string, List<Finch.Api.PlanBalcony>>();
                int balconyCount = 0;
                int invalidCurveCount = 0;
                // a curve branch reused by several stories counts its unclosable curves only once
                HashSet<List<GH_Curve>> countedStructures = new HashSet<List<GH_Curve>>();

                foreach (GH_Path storyIdPath in ids.Paths)
                {
                    // Curves come from the branch at the same path as the ids, otherwise from the
                    // last curve branch. For example, with ids at {0},{1},{2} and curves only at
                    // {0}, stories {1} and {2} both reuse branch {0}. With no curve branches at
                    // all the path is skipped.
                    List<GH_Curve> curveBranch =
                        balconies.get_Branch(storyIdPath) as List<GH_Curve>
                        ?? (balconies.Branches.Count == 0 ? null : balconies.Branches[balconies.Branches.Count - 1]);
                    if (curveBranch == null) continue;

                    // Null items and null values are dropped, so the curve indices used below
                    // count only real curves.
                    List<Rhino.Geometry.Curve> structureCurves = curveBranch.Select(c => c?.Value).Where(c => c != null).ToList();

                    List<GH_String> storyIdBranch = ids.get_Branch(storyIdPath) as List<GH_String>;
                    if (storyIdBranch == null || storyIdBranch.Count == 0 || structureCurves.Count == 0) continue;

                    // One tree serves both layouts: a story-shaped branch holds one id and takes every
                    // curve, a flattened list pairs story i with curve i, repeating the last curve when short.
                    bool curvesStackedOnStory = storyIdBranch.Count == 1;

                    // Add returns false when this branch object has already been processed, which
                    // is what stops a reused branch from counting its invalid curves twice.
                    bool structureIsNew = countedStructures.Add(curveBranch);

                    for (int indexInBranch = 0; indexInBranch < storyIdBranch.Count; indexInBranch++)
                    {
                        GH_String ghStoryId = storyIdBranch[indexInBranch];
                        // Null ids and ids from other variants are skipped without advancing
                        // storyOrdinal.
                        if (ghStoryId == null || !ghStoryId.Value.StartsWith(variantIdPrefix)) continue;
                        string storyId = StripVariantPrefix(variantIdPrefix, ghStoryId.Value);
                        if (storyId == "" || balconiesByStoryId.ContainsKey(storyId)) continue;

                        // The lookup happens before the increment, so the first accepted story
                        // reads ordinal 0.
                        string spaceTypeName = ValueForStory(spaceTypes, storyIdPath, indexInBranch, storyOrdinal);
                        string programName = ValueForStory(programs, storyIdPath, indexInBranch, storyOrdinal);
                        storyOrdinal++;

                        if (!BalconyHelper.TrySpaceTypeIdByName(project, spaceTypeName, out string spaceTypeId))
                        {
                            // an unknown name is an error rather than being quietly ignored: the curves
                            // will replace whatever the balconies had, so silently dropping the
                            // assignment would look like the assignment happened
                            component.Errors.Add(($"Space Type {spaceTypeName} does not exist for this project", GH_RuntimeMessageLevel.Error));
                            return null;
                        }
                        // As with Space Type, one unknown Program name makes the whole upload
                        // return null, including stories that were already processed.
                        if (!BalconyHelper.TryProgramIdByName(project, programName, out string programId))
                        {
                            component.Errors.Add(($"Program {programName} does not exist for this project", GH_RuntimeMessageLevel.Error));
                            return null;
                        }

                        List<Rhino.Geometry.Curve> curvesToUse;
                        // In the flattened layout each story takes one curve. With three ids and
                        // two curves, story 0 gets curve 0, story 1 gets curve 1, and story 2 gets
                        // curve 1 again.
                        if (curvesStackedOnStory)
                        {
                            curvesToUse = structureCurves;
                        }
                        else
                        {
                            curvesToUse = new List<Rhino.Geometry.Curve>();
                            curvesToUse.Add(structureCurves[Math.Min(indexInBranch, structureCurves.Count - 1)]);
                        }

                        // The converter reports through missingCurves how many of the given curves
                        // it could not turn into polygons.
                        Finch.Api.Geometry.MultiPolygon multiPolygon =
                            SiteBoundaryHelper.ToMultiPolygon(curvesToUse, tolerance, out int missingCurves);
                        // on a branch repeated down the flattened list, only the story that actually
                        // takes curve i counts it
                        if (structureIsNew && (curvesStackedOnStory || indexInBranch < structureCurves.Count))
                            invalidCurveCount += missingCurves;

                        // One balcony per polygon, nothing merged, in the order they were given.
                        List<Finch.Api.PlanBalcony> storyBalconies = (multiPolygon.Polygons ?? new Finch.Api.Geometry.Polygon[0])
                            .Select(polygon => new Finch.Api.PlanBalcony
                            {
                                Id = GeometryHelper.DeterministicBalconyId(polygon, storyId),
                                Polygon = polygon,
                                SpaceTypeId = spaceTypeId,
                                ProgramId = programId
                            })
                            .ToList();
                        // When none of a story's curves yields a polygon, the story gets no entry
                        // in the payload, although storyOrdinal has already moved past it.
                        if (storyBalconies.Count == 0) continue;

                        balconiesByStoryId[storyId] = storyBalconies;
                        // Summed only over stories that are kept, and used as the weight of the
                        // upload.
                        balconyCount += storyBalconies.Count;
                    }
                }

                // The warning is added whether or not the upload goes ahead.
                if (invalidCurveCount > 0)
                    component.Errors.Add(($"Skipped {invalidCurveCount} curve(s) that could not be closed, balconies must be closed curves", GH_RuntimeMessageLevel.Warning));

                // If the curves are non-empty but every one of them failed to close, neither error
                // below fires and only the warning above is shown.
                if (balconiesByStoryId.Count == 0)
                {
                    // Two different setups land here, and each needs its own thing to be true: non-empty
                    // Balconies, and Id rows that map onto our own ids. Say which one failed.
                    if (balconies.IsEmpty)
                        component.Errors.Add(("Curves are connected but empty, connect closed curves to set the balconies", GH_RuntimeMessageLevel.Error));
                    else if (invalidCurveCount == 0)
                        component.Errors.Add(("No story ids for this variant, connect the Id output of the Story component", GH_RuntimeMessageLevel.Error));
                    return null;
                }

                return new List<VariantDataWrapper>
                {
                    new VariantDataWrapper
                    {
                        // The payload is a single entry for the whole variant rather than one
                        // entry per story.
                        VariantData = new BalconyUploadPayload { BalconiesByStoryId = balconiesByStoryId },
                        VariantDataPath = "N/A",
                        VariantDataType = uploadBalconiesDataType,
                        // one weight unit per balcony
                        Weight = Math.Max(1, balconyCount)
                    }
                };
            }

            // Falls back to the last branch when the story has no values of its own
            static string ValueForStory(GH_Structure<GH_String> tree, GH_Path storyIdPath, int indexInBranch, int storyOrdinal)
            {
                // Looks first at the story's own branch, by position: a branch {0} holding "A"
                // gives "A" to every id in Id branch {0}. Without its own branch the story reads
                // the last branch at its ordinal: with a last branch of ["A","B"], ordinal 3
                // clamps to "B". An empty tree gives null, which means unassigned.
                List<GH_String> branch = tree.get_Branch(storyIdPath) as List<GH_String>;
                int indexToUse = indexInBranch;
                // without a branch of its own, the story reads the last branch at its ordinal
                if (branch == null || branch.Count == 0)
                {
                    if (tree.Branches.Count == 0) return null;
                    branch = tree.Branches[tree.Branches.Count - 1];
                    indexToUse = storyOrdinal;
                }
                // Guards against the last branch itself being empty.
                if (branch.Count == 0) return null;
                // A null item in the branch also yields null, which means unassigned.
                return branch[Math.Min(indexToUse, branch.Count - 1)]?.Value;
            }

            /// <summary>
            /// Returns null when the parameter cannot be found; GetData replaces a null result with
            /// an empty tree.
            /// </summary>
            static GH_Structure<GH_String> TreeForOptionalInput(IGH_DataAccess DA, FinchUploader parent, string paramName)
            {
                int index = parent.Params.IndexOfInputParam(paramName);
                if (index < 0) return null;
                DA.GetDataTree(index, out GH_Structure<GH_String> tree);
                return tree;
            }

            /// <summary>
            /// The new worker copies no state; its fields are filled by its own GetData.
            /// </summary>
            public override GrasshopperAsyncComponent.WorkerInstance Duplicate() => new BalconyUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                BalconyUploadComponent component = Parent as BalconyUploadComponent;
                DA.GetDataTree(component.Params.IndexOfInputParam(idsName), out GH_Structure<GH_String> idIn);
                int index = component.Params.IndexOfInputParam(balconiesName);
                DA.GetDataTree(index, out GH_Structure<GH_Curve> curveIn);
                GH_Structure<GH_String> spaceTypeIn = TreeForOptionalInput(DA, component, spaceTypeName);
                GH_Structure<GH_String> programIn = TreeForOptionalInput(DA, component, programName);

                ids = idIn ?? new GH_Structure<GH_String>();
                balconies = curveIn ?? new GH_Structure<GH_Curve>();
                spaceTypes = spaceTypeIn ?? new GH_Structure<GH_String>();
                programs = programIn ?? new GH_Structure<GH_String>();

                // Only wires are checked here, so a connected source with no data passes and is
                // reported later as connected but empty.
                curveInputConnected = component.Params.Input[index].SourceCount > 0;
                // The active document's absolute tolerance is used when a document exists,
                // otherwise 0.001.
                tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

                // Called last, after every field this worker reads has been assigned.
                base.GetData(DA, Params);
            }
        }
    }
}
