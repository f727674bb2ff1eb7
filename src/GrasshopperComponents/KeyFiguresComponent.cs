/*
 * For each Finch data package, reads the variant stats and writes the variant's name and five
 * headline figures to six outputs as one-item lists. If the stats are missing, the package
 * produces no output. Names are constants shared between registration and the SetDataList calls,
 * so each output is addressed by name, and the stats key is the same one the custom properties
 * component reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;

namespace Finch.GrasshopperComponents
{
    public class KeyFiguresComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// The same variant stats key the custom properties component uses; VariantData requests it
        /// from the Finch component, and SolveForPackageAndPath reads it.
        /// </summary>
        private static readonly string connectionPath = "outputs/variant_stats";

        /// <summary>
        /// Each constant both registers an output and addresses it in SetDataList, so renaming one
        /// keeps the two in step.
        /// </summary>
        private const string variantName = "Variant";
        private const string totalGfaName = "Total Gfa";
        private const string totalNiaName = "Total Nia";
        private const string totalGiaName = "Total Gia";
        private const string buildingCountName = "Building Count";
        private const string averageCompactnessName = "Average Compactness";

        public override List<string> VariantData => new List<string>() { connectionPath };
        public override Guid ComponentGuid => new Guid("e2085cbc-784f-4626-bb49-4dcd39a7d752");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.key_figures.png");

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // List access, not tree access, so these outputs come out as flat lists rather than
            // being keyed by the input branch path.
            pManager.AddTextParameter(variantName, "V", "Variant name, one per connected variant", GH_ParamAccess.list );
            pManager.AddNumberParameter(totalGfaName, "GFA", "Gross floor area of the variant in square metres", GH_ParamAccess.list);
            pManager.AddNumberParameter(totalNiaName, "NIA", "Net internal area of the variant in square metres", GH_ParamAccess.list);
            pManager.AddNumberParameter(totalGiaName, "GIA", "Gross internal area of the variant in square metres", GH_ParamAccess.list);
            pManager.AddIntegerParameter(buildingCountName, "BC", "Number of buildings in the variant", GH_ParamAccess.list);
            pManager.AddNumberParameter(averageCompactnessName, "AC", "Average envelope-to-volume compactness across the buildings in the variant", GH_ParamAccess.list);
        }

        protected override string ComponentHelp => "One item per connected variant, as flat lists rather than trees: item i of every output describes the same variant, in the order the Finch component supplies them. That makes this the component to use when comparing variants side by side.<br/><br/>Areas are in square metres. GFA is gross floor area, NIA net internal area, GIA gross internal area. Compactness is the average across the buildings in the variant.<br/><br/>If the figures are empty, generate the variant in Finch first.";

        public KeyFiguresComponent()
        : base("Key Figures", "Key Figures", "Headline area and building figures for each connected variant", "Finch", FinchCategories.Data.ToString())
        {
        }

        /// <summary>
        /// The path argument is not used here, so the result does not depend on which FD branch the
        /// package came from.
        /// </summary>
        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            var variantStats = GrasshopperHelper.GetVariantValue<VariantStats>(finchDataPackage.VariantData, connectionPath);
            if (variantStats == null) return;

            List<string> variantName = new List<string>();
            List<double> totalGfa = new List<double>();
            List<double> totalNia = new List<double>();
            List<double> totalGia = new List<double>();
            List<int> buildingCount = new List<int>();
            List<double> averageCompactness = new List<double>();

            // Each list receives exactly one item, so index 0 of all six lists describes the same
            // variant.
            variantName.Add(finchDataPackage.Variant.Name);
            totalGfa.Add(variantStats.TotalGfa);
            totalNia.Add(variantStats.TotalNia);
            totalGia.Add(variantStats.TotalGia);
            buildingCount.Add(variantStats.BuildingCount);
            averageCompactness.Add(variantStats.AverageCompactness);

            // The class qualifier is needed because the local list named variantName hides the
            // constant of the same name.
            DA.SetDataList(KeyFiguresComponent.variantName, variantName);
            DA.SetDataList(totalGfaName, totalGfa);
            DA.SetDataList(totalNiaName, totalNia);
            DA.SetDataList(totalGiaName, totalGia );
            DA.SetDataList(buildingCountName, buildingCount);
            DA.SetDataList(averageCompactnessName, averageCompactness);
        }
    }
}
