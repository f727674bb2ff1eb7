/*
 * Lists the window definitions a variant uses rather than the placed windows, giving one entry per
 * distinct pair of definition id and scale found among the instances. SolveForPackageAndPath reads
 * the window list and treats a missing or mistyped value as empty. VariantToDataTree first groups
 * instances by id and normalized scale, then walks the ids and emits geometry, width, id, sill
 * height and height together, so item i matches across all five trees. Sill height and height for
 * each entry are taken from the first instance seen with that id and scale.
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
using System.Linq;
namespace Finch.GrasshopperComponents
{
    public class WindowsInVariantComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Same stored key as Windows Position; the two components read one list and differ in how
        /// they summarise it.
        /// </summary>
        private static string connectionPath = "outputs/window_instances";
        private static string windowGeometryName = "Window 2d";
        private static string windowWidthName = WindowComponent.windowWidthName;
        private static string windowTypeName = WindowComponent.windowTypeName;
        private static string sillHeightName = WindowComponent.sillHeightName;
        private static string windowHeightName = WindowComponent.windowHeightName;
        private static string validWindowTypes = WindowComponent.ValidWindowTypes;

        /// <summary>
        /// Five output trees filled in one loop so that their items stay aligned.
        /// </summary>
        private class WindowDataTrees
        {
            public DataTree<object> Geometry = new DataTree<object>();
            public DataTree<object> Width = new DataTree<object>();
            public DataTree<object> Type = new DataTree<object>();
            public DataTree<object> SillHeight = new DataTree<object>();
            public DataTree<object> WindowHeight = new DataTree<object>();
        }
        public WindowsInVariantComponent() : base("Windows In Variant", "Windows In Variant", "The 2d geometry, width, type, sill height and height of every window used in a variant", "Finch", FinchCategories.Geometry.ToString())
        {

        }
        public override List<string> VariantData { get => new List<string> { connectionPath }; }
        public override Guid ComponentGuid
        {
            get { return new Guid("F4A1B2C3-7D8E-4F5A-9B6C-1E2D3F4A5B6C"); }
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.windows.png");

        protected override string ComponentHelp => "The <i>definitions</i> of the windows used in this variant, one entry per distinct window type. It does not tell you where they sit; pair it with Windows Position, which gives a plane per placed window.<br/><br/>Sill height and height are numbers in millimetres, measured from the floor. Type is one of the valid Finch window types, listed in the Type output description and in the Window component.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(windowGeometryName, "2d", "The 2d symbol geometry of the window, one per window type", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowWidthName, "WW", "Window width in mm", GH_ParamAccess.tree);
            pManager.AddTextParameter(windowTypeName, "WT", "Type of windows " + validWindowTypes, GH_ParamAccess.tree);
            pManager.AddNumberParameter(sillHeightName, "SH", "Height in mm from the floor to the bottom of the window", GH_ParamAccess.tree);
            pManager.AddNumberParameter(windowHeightName, "WH", "Height of the window opening in mm", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // Without window data the outputs are left unset.
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath)) return;

            VariantData variantData = finchDataPackage.VariantData[connectionPath];

            // A value that is not a window list becomes an empty list, giving empty outputs
            // instead of an exception.
            var windowList = variantData.Value as List<Window> ?? new List<Window>();
            WindowDataTrees dataTrees = VariantToDataTree(windowList, path);

            DA.SetDataTree(Params.IndexOfOutputParam(windowGeometryName), dataTrees.Geometry);
            DA.SetDataTree(Params.IndexOfOutputParam(windowWidthName), dataTrees.Width);
            DA.SetDataTree(Params.IndexOfOutputParam(windowTypeName), dataTrees.Type);
            DA.SetDataTree(Params.IndexOfOutputParam(sillHeightName), dataTrees.SillHeight);
            DA.SetDataTree(Params.IndexOfOutputParam(windowHeightName), dataTrees.WindowHeight);
        }


        private WindowDataTrees VariantToDataTree(List<Window> windows, GH_Path path)
        {
            var dataTrees = new WindowDataTrees();
            // Collect the distinct window instances used in this variant: each
            // (type, scale) combination appears once, with its first instance.
            var scalesByType = new Dictionary<string, HashSet<double>>();
            // Holds the first window seen for each id and scale; it later supplies sill height and
            // height for that entry.
            var firstInstance = new Dictionary<(string, double), Window>();
            foreach (var window in windows)
            {
                if (!scalesByType.ContainsKey(window.DefinitionId))
                {
                    scalesByType.Add(window.DefinitionId, new HashSet<double>());
                }
                var scale = window.Scale;
                // Scale 0 is read as 1 before being stored, so instances of one type with scale 0
                // and scale 1 collapse into a single entry.
                if (scale == 0) scale = 1;
                // The set drops repeated scales, so ten windows of one type at scale 1 yield a
                // single entry.
                scalesByType[window.DefinitionId].Add(scale);
                var key = (window.DefinitionId, scale);
                if (!firstInstance.ContainsKey(key)) firstInstance[key] = window;
            }

            // Emit them ordered by type, independent of the order the windows
            // appear in the variant.
            var definitionIds = scalesByType.Keys.OrderBy(definitionId => definitionId).ToList();
            foreach (var definitionId in definitionIds)
            {
                // An id absent from WindowDefinitions throws and stops the whole branch, so every
                // type in the variant has to be defined.
                if (!WindowHelper.WindowDefinitions.ContainsKey(definitionId))
                    throw new Exception($"Unknown window {definitionId}");

                var windowDefinition = WindowHelper.WindowDefinitions[definitionId];
                // Base geometry is fetched once per type and passed, with each of that type's
                // scales, to CreateGHGeometryGroup.
                var windowGeometry = WindowHelper.GetWindowGeometry(definitionId);
                // Within a type, scales come out in the set's enumeration order; only the ids are
                // sorted.
                foreach (var scale in scalesByType[definitionId])
                {
                    var geometry = GrasshopperHelper.CreateGHGeometryGroup(windowGeometry, scale);
                    dataTrees.Geometry.Add(geometry, path);
                    // Width is rounded to whole millimetres by Math.Round, whose default rounds
                    // halves to even; a 1000 mm definition at scale 1.25 gives 1250.
                    dataTrees.Width.Add(Math.Round(windowDefinition.Width * scale), path);
                    dataTrees.Type.Add(definitionId, path);
                    // Every id and scale reached here was stored in firstInstance by the first
                    // loop with the same normalized scale, so the lookup always finds an instance.
                    firstInstance.TryGetValue((definitionId, scale), out var instance);
                    dataTrees.SillHeight.Add(WindowHelper.GetEffectiveSillHeight(instance), path);
                    dataTrees.WindowHeight.Add(WindowHelper.GetEffectiveHeight(instance), path);
                }
            }

            return dataTrees;
        }
    }
}
