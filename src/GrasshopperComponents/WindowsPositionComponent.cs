/*
 * Emits one entry per placed window in five parallel trees at the incoming branch path: a
 * placement plane, width, definition id, sill height and height. SolveForPackageAndPath reads the
 * window list and treats a missing or mistyped value as empty. VariantToDataTree walks the list
 * once, so item i across the outputs describes the same window, in stored order. CreatePlane lifts
 * the stored location to the vertical middle of the opening, using the same effective sill height
 * and height that are emitted alongside it.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
namespace Finch.GrasshopperComponents
{
    public class WindowsPositionComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Shares its key with Windows In Variant, which summarises the same list by type and scale
        /// instead of per instance.
        /// </summary>
        private static string connectionPath = "outputs/window_instances";
        private static string planeName = WindowComponent.planeName;
        private static string windowWidthName = WindowComponent.windowWidthName;
        private static string windowTypeName = WindowComponent.windowTypeName;
        private static string sillHeightName = WindowComponent.sillHeightName;
        private static string windowHeightName = WindowComponent.windowHeightName;
        private static string validWindowTypes = WindowComponent.ValidWindowTypes;

        private class WindowPositionDataTrees
        {
            public DataTree<object> Planes = new DataTree<object>();
            public DataTree<object> Width = new DataTree<object>();
            public DataTree<object> Type = new DataTree<object>();
            public DataTree<object> SillHeight = new DataTree<object>();
            public DataTree<object> WindowHeight = new DataTree<object>();
        }
        public WindowsPositionComponent() : base("Windows Position", "Windows Position", "Where each window sits in a variant, as a plane per window", "Finch", FinchCategories.Geometry.ToString())
        {

        }
        public override List<string> VariantData { get => new List<string> { connectionPath }; }
        public override Guid ComponentGuid
        {
            get { return new Guid("A8E2D4F6-3B1C-4A7E-9D5F-2C6B8E1A3F7D"); }
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.windows position.png");

        protected override string ComponentHelp => "One entry per placed window. Plane, Width, Type, Sill Height and Height line up item for item, so item i of each output describes the same window.<br/><br/>The plane sits in the facade, with its origin at the window centre. For the window symbol geometry use Windows In Variant.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter(planeName, "P", "Placement plane of the window, origin at its centre in the facade", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowWidthName, "WW", "Window width in mm", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowTypeName, "WT", "Type of windows " + validWindowTypes, GH_ParamAccess.tree);
            pManager.AddNumberParameter(sillHeightName, "SH", "Height in mm from the floor to the bottom of the window", GH_ParamAccess.tree);
            pManager.AddNumberParameter(windowHeightName, "WH", "Height of the window opening in mm", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // Without window data the outputs stay unset.
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath)) return;

            VariantData variantData = finchDataPackage.VariantData[connectionPath];

            // A null or non-list value becomes an empty list, giving empty outputs.
            var windowList = variantData.Value as List<Window> ?? new List<Window>();
            WindowPositionDataTrees dataTrees = VariantToDataTree(windowList, path);

            // Outputs are resolved by name, so registration order can change without remapping.
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), dataTrees.Planes);
            DA.SetDataTree(Params.IndexOfOutputParam(windowWidthName), dataTrees.Width);
            DA.SetDataTree(Params.IndexOfOutputParam(windowTypeName), dataTrees.Type);
            DA.SetDataTree(Params.IndexOfOutputParam(sillHeightName), dataTrees.SillHeight);
            DA.SetDataTree(Params.IndexOfOutputParam(windowHeightName), dataTrees.WindowHeight);
        }

        private WindowPositionDataTrees VariantToDataTree(List<Window> windowList, GH_Path path)
        {
            var dataTrees = new WindowPositionDataTrees();
            // Nothing is deduplicated here, so ten identical windows give ten entries.
            foreach (var window in windowList)
            {
                dataTrees.Planes.Add(CreatePlane(window), path);
                dataTrees.Width.Add(CalculateWindowWidth(window), path);
                dataTrees.Type.Add(window.DefinitionId, path);
                dataTrees.SillHeight.Add(WindowHelper.GetEffectiveSillHeight(window), path);
                dataTrees.WindowHeight.Add(WindowHelper.GetEffectiveHeight(window), path);
            }

            return dataTrees;
        }

        /// <summary>
        /// The origin is raised from the stored location to the middle of the opening: location z
        /// 3000, sill 900 and height 1200 give z = 3000 + 900 + 600 = 4500.
        /// </summary>
        private GH_Plane CreatePlane(Window window)
        {
            var z = window.Location[2] + WindowHelper.GetEffectiveSillHeight(window) + WindowHelper.GetEffectiveHeight(window) / 2;
            var location = new Point3d(window.Location[0], window.Location[1], z);
            var direction = new Vector3d(window.Direction[0], window.Direction[1], window.Direction[2]);
            // RhinoCommon's Plane(origin, xDirection, yDirection) makes the window direction the
            // plane's X axis and world Z its Y axis, so the plane stands upright with a horizontal
            // normal.
            var plane = new Plane(location, direction, Vector3d.ZAxis);
            return new GH_Plane(plane);
        }

        /// <summary>
        /// Scales the definition width by the instance scale without rounding, reading 0 as 1: a
        /// 1000 mm definition gives 1000 at scale 0 and 1250 at scale 1.25.
        /// </summary>
        private double CalculateWindowWidth(Window window)
        {
            var type = window.DefinitionId;
            var scale = window.Scale;
            // Unknown ids throw, which fails the branch instead of emitting a width for an
            // undefined type.
            if (!WindowHelper.WindowDefinitions.ContainsKey(type))
                throw new Exception($"Unknown window type {type}");

            double windowWidth = WindowHelper.WindowDefinitions[type].Width;
            if (scale == 0)
                scale = 1;

            return windowWidth * scale;

        }
    }
}
