/*
 * Turns the door instances stored under a variant's transition output into three parallel
 * Grasshopper trees, holding a placement plane, a width and a definition id per door.
 * SolveForPackageAndPath looks up the variant data under the connection key. VariantToDataTree
 * then walks the list once and appends one item per door to each tree at the incoming branch path.
 * The trees are assigned to outputs found by name, and because every door adds to all three trees
 * in the same pass, item i lines up across the outputs.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
namespace Finch.GrasshopperComponents
{
    public class TransitionsPositionComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Key into the package's variant data; VariantData below advertises the same key, so the
        /// lookup in SolveForPackageAndPath relies on the two matching.
        /// </summary>
        private static string connectionPath = "outputs/transition_instances";
        /// <summary>
        /// Output names come from TransitionComponent, so both components expose parameters under
        /// the same names.
        /// </summary>
        private static string planeName = TransitionComponent.planeName;
        private static string doorWidthName = TransitionComponent.doorWidthName;
        private static string doorTypeName = TransitionComponent.doorTypeName;
        private static string validDoorTypes = TransitionComponent.ValidDoorTypes;

        /// <summary>
        /// Groups the three output trees so that one pass over the transitions can fill them
        /// together.
        /// </summary>
        private class TransitionPositionDataTrees
        {
            public DataTree<object> Planes = new DataTree<object>();
            public DataTree<object> Width = new DataTree<object>();
            public DataTree<object> Type = new DataTree<object>();
        }
        public TransitionsPositionComponent() : base("Transitions Position", "Transitions Position", "Where each door sits in a variant, as a plane per door", "Finch", FinchCategories.Geometry.ToString())
        {

        }
        public override List<string> VariantData { get => new List<string> { connectionPath }; }
        public override Guid ComponentGuid
        {
            get { return new Guid("EE159284-9492-49D3-A910-B1F2BDCBF4D9"); }
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.transition position.png");

        protected override string ComponentHelp => "One entry per placed door. Plane, Width and Type line up item for item, so item i of each output describes the same door.<br/><br/>The plane sits in the wall, with its origin at the door centre. For the door symbol geometry use Transitions In Variant.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter(planeName, "P", "Placement plane of the door, origin at its centre in the wall", GH_ParamAccess.tree);
            pManager.AddTextParameter(doorWidthName, "DW", "Door width in mm", GH_ParamAccess.tree);
            pManager.AddTextParameter(doorTypeName, "DT", "Type of doors " + validDoorTypes, GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // A package without transition data leaves the outputs unset.
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath)) return;

            VariantData variantData = finchDataPackage.VariantData[connectionPath];

            var transitionList  = variantData.Value as List<Transition>;
            TransitionPositionDataTrees dataTrees = VariantToDataTree(transitionList, path);

            // Outputs are located by name rather than position, so reordering RegisterOutputParams
            // does not misroute the trees.
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), dataTrees.Planes);
            DA.SetDataTree(Params.IndexOfOutputParam(doorWidthName), dataTrees.Width);
            DA.SetDataTree(Params.IndexOfOutputParam(doorTypeName), dataTrees.Type);
        }


        private TransitionPositionDataTrees VariantToDataTree(List<Transition> transitionList, GH_Path path)
        {
            var dataTrees = new TransitionPositionDataTrees();
            // Every item lands on the same path, so each input branch produces one flat branch per
            // output, in the order of the stored list.
            foreach (var transition in transitionList)
            {
                dataTrees.Planes.Add(CreatePlane(transition), path);
                dataTrees.Width.Add(CalculateDoorWidth(transition), path);
                dataTrees.Type.Add(transition.DefinitionId, path);
            }

            return dataTrees;
        }

        private GH_Plane CreatePlane(Transition transition)
        {
            return new GH_Plane(DoorHelper.CreateDoorPlane(transition));
        }

        /// <summary>
        /// Width is the definition width scaled by the instance: a 900 mm definition at scale 1.1
        /// gives 990, and a stored scale of 0 is read as 1, so it yields 900 rather than 0.
        /// </summary>
        private double CalculateDoorWidth(Transition transition)
        {
            var type = transition.DefinitionId;
            var scale = transition.Scale;
            // An id missing from DoorDefinitions throws, stopping this call instead of emitting a
            // width for an undefined type.
            if (!DoorHelper.DoorDefinitions.ContainsKey(type))
                throw new Exception($"Unknown door type {type}");

            double doorWidth = DoorHelper.DoorDefinitions[type].Width;
            if (scale == 0)
                scale = 1;

            return doorWidth * scale;

        }
    }
}
