/*
 * Unpacks a variant's balconies and stories into six output trees with one branch per story. Every
 * story first gets an empty branch in each tree. Each balcony with a story id then adds its
 * outline rings, converted meshes, area, space type name, program name and colour to its story's
 * branch. Area, space type, program and colour get exactly one item per such balcony, so they stay
 * aligned. Outlines get one item per polyline ring and meshes one per successful conversion, so
 * those two can differ in count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;

namespace Finch.GrasshopperComponents
{
    public class BalconyComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this Guid, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4F2B8D61-7C05-4E3A-9B18-6D04A7E9C512");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.GH balcony.png");

        /// <summary>
        /// Both keys are listed because SolveForPackageAndPath reads the balcony list and the story
        /// list out of the same variant data.
        /// </summary>
        public override List<string> VariantData => new List<string> { connectionPath, StoryComponent.connectionPath };

        protected override string ComponentHelp =>
            "Branched by story, " + storyStructureDescription + ", with one item per balcony, so a branch normally holds several items. " +
            "Area, Space Type, Program and Colour are aligned with each other: item i of each describes the same balcony.<br/><br/>" +
            "Outline is <b>not</b> aligned with them. A balcony with a hole contributes one curve per ring, outer first, so a branch can hold more outline curves than balconies. Use Area or Space Type to count balconies, not Outline.<br/><br/>" +
            "The outlines come back already cut to the facade, which is not necessarily the curve that was uploaded: Balcony Upload lets you overshoot into the building and the backend trims it.<br/><br/>" +
            "Colour falls back in steps: the space type colour, then the program colour, then Finch's default balcony colour.<br/><br/>" +
            "If the outputs are empty, generate the variant in Finch first.";

        public BalconyComponent() : base("Balcony", "Balcony",
            "The balconies of a variant: outline, meshes, area, space type and program",
            "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Each output is registered under a name constant, and the same constants are used to
            // find the output index when the trees are set.
            pManager.AddCurveParameter(outlineName, "O",
                "Balcony outline, already cut back to the facade. One curve per ring, holes included " +
                storyStructureDescription,
                GH_ParamAccess.tree);
            pManager.AddGeometryParameter(meshesName, "M",
                "Balcony slabs and handrails " + storyStructureDescription,
                GH_ParamAccess.tree);
            pManager.AddNumberParameter(areaName, "A",
                "Balcony area in square meters, one value per balcony " + storyStructureDescription,
                GH_ParamAccess.tree);
            pManager.AddTextParameter(spaceTypeName, "ST",
                "Space Type name, or Undefined " + storyStructureDescription,
                GH_ParamAccess.tree);
            pManager.AddTextParameter(programName, "P",
                "Program name, or Undefined " + storyStructureDescription,
                GH_ParamAccess.tree);
            pManager.AddColourParameter(colorName, "C",
                "Space Type color, falling back to the Program color and then to the Finch balcony color " + storyStructureDescription,
                GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage,
            GH_Path path)
        {
            // With no package or no variant data, the method returns before any output is set.
            if (finchDataPackage?.VariantData == null)
            {
                return;
            }

            List<Balcony> balconies =
                GrasshopperHelper.GetVariantValue<List<Balcony>>(finchDataPackage.VariantData, connectionPath);

            // A missing balcony entry returns before any tree is set. An empty balcony list still
            // goes on and produces the empty story branches.
            if (balconies == null)
            {
                return;
            }

            DataTree<object> outlinesTree = new DataTree<object>();
            DataTree<object> meshesTree = new DataTree<object>();
            DataTree<object> areasTree = new DataTree<object>();
            DataTree<object> spaceTypesTree = new DataTree<object>();
            DataTree<object> programsTree = new DataTree<object>();
            DataTree<object> colorsTree = new DataTree<object>();

            Project project = finchDataPackage.Project;

            // A story without balconies still gets an empty branch in every output.

            List<Story> stories =
                GrasshopperHelper.GetVariantValue<List<Story>>(finchDataPackage.VariantData,
                    StoryComponent.connectionPath);

            // The six trees are grouped in an array so the story loop below can create the same
            // branch in all of them.
            DataTree<object>[] outputs =
                {outlinesTree, meshesTree, areasTree, spaceTypesTree, programsTree, colorsTree};

            // If there is no story list, no empty branches are made and only stories that have
            // balconies get branches.
            foreach (Story story in stories ?? new List<Story>())
            {
                if (story?.Id == null)
                {
                    continue;
                }

                // The path is built from the story id and the incoming path's indices, in the same
                // way as the balcony path below. A balcony whose StoryId equals a story's Id
                // therefore lands in that story's pre-made branch.
                GH_Path storyPath = GrasshopperHelper.GetPathFromId(story.Id, path.Indices);

                foreach (DataTree<object> tree in outputs)
                {
                    tree.EnsurePath(storyPath);
                }
            }

            foreach (Balcony balcony in balconies)
            {
                if (balcony?.StoryId == null)
                {
                    continue;
                }

                GH_Path storyPath = GrasshopperHelper.GetPathFromId(balcony.StoryId, path.Indices);

                // One curve per ring, holes as their own curves.

                if (GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(balcony.Polygon) is List<object>
                    outlineCurves)
                {
                    outlinesTree.AddRange(
                        outlineCurves.OfType<Rhino.Geometry.Polyline>()
                            .Select(ring => (object)ring.ToPolylineCurve()),
                        storyPath);
                }

                // A null mesh list adds nothing, and a mesh that converts to null is skipped.
                foreach (GeometryBase mesh in balcony.Meshes ?? new List<GeometryBase>())
                {
                    object converted = GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(mesh);

                    if (converted == null) continue;

                    meshesTree.Add(converted, storyPath);
                }

                areasTree.Add(balcony.Area, storyPath);
                spaceTypesTree.Add(BalconyHelper.SpaceTypeName(project, balcony.SpaceTypeId), storyPath);
                programsTree.Add(BalconyHelper.ProgramName(project, balcony.ProgramId), storyPath);

                // Only the colour out value is used here. The name values come from the two calls
                // above.
                BalconyHelper.Describe(project, balcony.SpaceTypeId, balcony.ProgramId,
                    out _, out Color balconyColor);
                colorsTree.Add(balconyColor, storyPath);
            }

            // Every tree is set even when it has no items, so each output receives a tree on every
            // solve that gets this far.
            DA.SetDataTree(Params.IndexOfOutputParam(outlineName), outlinesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(meshesName), meshesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(areaName), areasTree);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypeName), spaceTypesTree);
            DA.SetDataTree(Params.IndexOfOutputParam(programName), programsTree);
            DA.SetDataTree(Params.IndexOfOutputParam(colorName), colorsTree);
        }

        /// <summary>
        /// These names are used both to register the outputs and to look them up, so renaming one
        /// changes both places together.
        /// </summary>
        private static readonly string outlineName = "Outline";
        private static readonly string meshesName = "Meshes";
        private static readonly string areaName = "Area";
        private static readonly string spaceTypeName = "Space Type";
        private static readonly string programName = "Program";
        private static readonly string colorName = "Color";

        /// <summary>
        /// Key under which the balcony list is read from the variant data. It is also listed in
        /// VariantData.
        /// </summary>
        public static readonly string connectionPath = "outputs/balconies";
    }
}
