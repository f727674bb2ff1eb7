/*
 * Lists the door definitions used in a generated variant. Each door comes with its 2d symbol
 * geometry, its width and its type id. VariantToDataTree first groups the transition instances by
 * definition id, collecting the distinct scales for each. It then emits one item per definition
 * and scale pair into three trees, all on the incoming branch path. The Geometry, Width and Type
 * outputs therefore stay aligned item for item. A definition id that DoorHelper does not know
 * stops the solve with an exception.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperComponents
{
    public class TransitionsInVariantComponent : FinchDataPackageReciever
    {
        private static readonly string connectionPath = "outputs/transition_instances";
        public override List<string> VariantData => new List<string>() { connectionPath };
        public override Guid ComponentGuid => new Guid("D7B3C3CC-2258-4532-A936-EF181E864490");
        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.transitions in variant.png");
        protected override string ComponentHelp => $"The <i>definitions</i> of the doors used in this variant, one entry per distinct door type. It does not tell you where they sit; pair it with Transitions Position, which gives a plane per placed door.<br/><br/>Type is one of the valid Finch door types, listed in the Type output description and in the Transition component.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        public TransitionsInVariantComponent()
          : base("Transitions In Variant", "Transitions In Variant", "The 2d geometry, width and type of every door used in a variant", "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(transitionGeometryName, "2d", $"The 2d symbol geometry of the door, one per door type", GH_ParamAccess.tree);
            pManager.AddTextParameter(doorWidthName, "DW", $"Door width in mm", GH_ParamAccess.tree);
            pManager.AddTextParameter(doorTypeName, "DT", $"Type of doors {validDoorTypes}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // No transition data means no outputs are set for this package.
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath))
                return;

            var variantData = finchDataPackage.VariantData[connectionPath];
            var values = variantData.Value as List<Api.Transition>;

            var dataTrees = VariantToDataTree(values, path);
            DA.SetDataTree(Params.IndexOfOutputParam(transitionGeometryName), dataTrees.Geometry);
            DA.SetDataTree(Params.IndexOfOutputParam(doorWidthName), dataTrees.Width);
            DA.SetDataTree(Params.IndexOfOutputParam(doorTypeName), dataTrees.Type);
        }

        private TransitionDataTrees VariantToDataTree(List<Api.Transition> transitions, GH_Path path)
        {
            var dataTrees = new TransitionDataTrees();
            // Each definition id maps to its set of scales. The HashSet keeps repeated scales from
            // adding extra items.
            var scalesPerDefinition = new Dictionary<string, HashSet<double>>();

            foreach (var transition in transitions)
            {
                if (!scalesPerDefinition.ContainsKey(transition.DefinitionId))
                {
                    scalesPerDefinition.Add(transition.DefinitionId, new HashSet<double>());
                }
                var scale = transition.Scale;
                // A scale of 0 counts as 1. For example, two instances of one definition with
                // scales 0 and 1 collapse into a single scale of 1.
                if (scale == 0)
                    scale = 1;
                scalesPerDefinition[transition.DefinitionId].Add(scale);
            }

            // Sorting the ids makes the output order independent of the order the instances came
            // in.
            var definitionIds = scalesPerDefinition.Keys.OrderBy(definitionId => definitionId).ToList();
            foreach (var definitionId in definitionIds)
            {
                // Stops the whole solve as soon as an unknown definition id appears, so no outputs
                // are set.
                if (!DoorHelper.DoorDefinitions.ContainsKey(definitionId))
                    throw new Exception($"Unknown door {definitionId}");

                var definition = DoorHelper.DoorDefinitions[definitionId];
                List<object> doorGeometry = DoorHelper.GetDoorGeometry(definitionId);

                // Each distinct scale adds one item to all three trees. A definition used at two
                // scales therefore appears twice, with the same type and different geometry and
                // widths.
                foreach (var scale in scalesPerDefinition[definitionId])
                {
                    var ghGeometry = GrasshopperHelper.CreateGHGeometryGroup(doorGeometry, scale);

                    dataTrees.Geometry.Add(ghGeometry, path);
                    // The width is the definition width times the scale, rounded. For example, 900
                    // at scale 1.5 gives 1350.
                    dataTrees.Width.Add(Math.Round(definition.Width * scale), path);
                    dataTrees.Type.Add(definitionId, path);
                }
            }

            return dataTrees;
        }

        /// <summary>
        /// Groups the three aligned output trees so VariantToDataTree can return them together.
        /// </summary>
        private class TransitionDataTrees
        {
            public DataTree<object> Geometry = new DataTree<object>();
            public DataTree<object> Width = new DataTree<object>();
            public DataTree<object> Type = new DataTree<object>();
        }

        private static readonly string transitionGeometryName = "Transition 2d";
        private static readonly string doorWidthName = TransitionComponent.doorWidthName;
        private static readonly string doorTypeName = TransitionComponent.doorTypeName;
        private static readonly string validDoorTypes = TransitionComponent.ValidDoorTypes;
    }
}
