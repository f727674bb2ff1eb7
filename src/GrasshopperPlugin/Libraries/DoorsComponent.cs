/*
 * Splits a list of door items into drawing curves, definition ids, widths and planes. Null items
 * and items with no transition are dropped silently, while other item types are dropped with a
 * single warning. Each kept door gets its own tree branch for its curves and one entry in each of
 * the three parallel lists. Because only kept doors are counted, branch n and item n of every list
 * always describe the same door.
 */
using Finch;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperTypes = Finch.GrasshopperTypes;
using System.Collections.Generic;

namespace GrasshopperPlugin.Libraries
{
    public class DoorsComponent : Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// Grasshopper matches saved component instances by this id, so changing it disconnects
        /// existing definitions.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("c67dc48c-8dbf-455e-9815-20ee87bb9106");

        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.doors.png");
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "Takes the Doors output of Plan Template Geometry and splits it into its parts. Type, Width and Plane are flat lists with one item per door; Geometry is a tree with one branch per door, because a single door draws several curves for its leaf and swing.<br/><br/>" +
            "The plane has its origin at the door location with the X-axis along the door direction, so it can be used directly to orient your own door geometry.<br/><br/>" +
            "Width is the definition width multiplied by the scale factor, for door types that scale.");
        /// <summary>
        /// These names are used both when the parameters are registered and when they are read or
        /// written in SolveInstance, so one rename here updates both sides.
        /// </summary>
        private static readonly string doorsInName = "Doors";
        private static readonly string geometryOutName = "Geometry";
        private static readonly string typeOutName = "Type";
        private static readonly string widthOutName = "Width";
        private static readonly string planeOutName = "Plane";

        public DoorsComponent()
            : base("Doors", "Doors", "Decomposes Doors (transitions) into geometry curves, definition type, width, and a Plane.", "Finch", FinchCategories.GeneratePlans.ToString())
        { }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter(doorsInName, "D", "Doors output from Plan Template Geometry.", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(geometryOutName, "G", "Door drawing curves (swing/leaf) per door, grouped by door index.", Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddTextParameter(typeOutName, "T", "Door definition id (e.g. 'door').", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter(widthOutName, "W", "Door width (definition width × scale for scalable doors).", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddPlaneParameter(planeOutName, "P", "Door plane (origin at location, X-axis along direction).", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            var doorsIn = new List<IGH_Goo>();
            // When the input cannot be read, the method returns before any output is set.
            if (!DA.GetDataList(doorsInName, doorsIn))
                return;

            var geometryTree = new DataTree<Rhino.Geometry.Curve>();
            var types = new List<string>();
            var widths = new List<double>();
            var planes = new List<Rhino.Geometry.Plane>();
            // This counter advances only for doors that are actually emitted. For example, the
            // input [door, null, door] produces branches {i;0} and {i;1} and lists of length two,
            // with no gap left for the null.
            int doorIndex = 0;
            // The flag limits the wrong-type warning to one message per solve, however many items
            // are wrong.
            bool warnedType = false;

            foreach (var item in doorsIn)
            {
                if (item is null)
                    continue;

                if (item is not GrasshopperTypes.TransitionType gh)
                {
                    if (!warnedType)
                    {
                        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                            $"Expected Doors (from Plan Template Geometry) but got '{item.TypeName}'. Items skipped.");
                        warnedType = true;
                    }
                    continue;
                }

                // A door item that carries no value or no transition is skipped without any
                // message.
                var transition = gh.Value?.Transition;
                if (transition is null)
                    continue;

                // The iteration number leads the path so that curves from separate solve
                // iterations land in distinct branches.
                var path = new GH_Path(DA.Iteration, doorIndex);
                foreach (var curve in GrasshopperTypes.TransitionType.GetTransitionGeometry(transition))
                    geometryTree.Add(curve, path);

                types.Add(transition.DefinitionId);

                // Even when the definition id is unknown, the out value is still appended so the
                // widths list stays aligned with the types and planes lists. One warning is raised
                // for each such door.
                if (!DoorHelper.TryGetTransitionWidth(transition, out double width))
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning,
                        $"Unknown transition definition id '{transition.DefinitionId}'.");
                widths.Add(width);

                planes.Add(DoorHelper.CreateDoorPlane(transition));

                doorIndex++;
            }

            // The geometry tree is written by its output index, while the three lists are written
            // by parameter name.
            DA.SetDataTree(Params.IndexOfOutputParam(geometryOutName), geometryTree);
            DA.SetDataList(typeOutName, types);
            DA.SetDataList(widthOutName, widths);
            DA.SetDataList(planeOutName, planes);
        }
    }
}
