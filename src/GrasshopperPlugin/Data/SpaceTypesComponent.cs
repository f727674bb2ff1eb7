/*
 * Lists the space types defined on the project carried by a Finch data package, as three output
 * trees of name, class and colour. SolveForPackageAndPath handles one package and the path it is
 * given. It builds one tree per output, all under that single path, and then sets each tree on the
 * output found by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Eto.Forms;
using Grasshopper.Kernel.Types;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperComponents;

namespace GrasshopperPlugin.Data
{

    /// <summary>
    /// Lists the space types defined for the project. Name, class and colour are output as three
    /// lists that line up item for item.
    /// </summary>
    public class SpaceTypesComponent : FinchDataPackageReciever
    {
        private static readonly string spaceTypeName = "Space Type";
        private static readonly string spaceTypeClass = "Space Type Class";
        private static readonly string spaceTypeColor = "Space Type Color";

        /// <summary>
        /// Returns a new, empty list each time it is read.
        /// </summary>
        public override List<string> VariantData => new List<string>();

        public override Guid ComponentGuid => new Guid("B7591CF5-CE97-4D20-8EA1-7955C77AC962");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.space_type.png");

        protected override string ComponentHelp => "The space types available in the <i>project</i>, not the ones currently in use. Name, Class and Color line up item for item.<br/><br/>Use this to find out what Space Type Assign and Balcony Upload will accept: those components match on the name exactly as listed here, and reject anything else.<br/><br/>Space types are defined in the Finch web app; this component only reads them.";

        public SpaceTypesComponent() : base("Space Types", "Space Types", "Lists the space types defined for the project, the valid names for Space Type Assign", "Finch", FinchCategories.Data.ToString()) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output names here must match the names used with IndexOfOutputParam when the trees
            // are set.
            pManager.AddTextParameter(spaceTypeName, "ST", "Space type name, exactly as Space Type Assign and Balcony Upload expect it", GH_ParamAccess.list);
            pManager.AddTextParameter(spaceTypeClass, "STC", "Class the space type belongs to", GH_ParamAccess.list);
            pManager.AddTextParameter(spaceTypeColor, "STCol", "Display colour of the space type", GH_ParamAccess.list);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // The component reads the project's full list of defined space types, not just the
            // ones currently in use.
            var spaceTypes = finchDataPackage.Project.SpaceTypes;
            var nameTree = new DataTree<string>();
            var classTree = new DataTree<string>();
            var colorTree = new DataTree<string>();
            // One `path` for all three, so element i is the same space type in each.
            foreach (var spaceType in spaceTypes)
            {
                nameTree.Add(spaceType.DisplayName, path);
                // A null class becomes the text "None", so the class list keeps one entry per
                // space type and stays aligned with the names. Colours are added as they are,
                // without such a substitute.
                classTree.Add(spaceType.Class == null ? "None" : spaceType.Class, path);
                colorTree.Add(spaceType.Color, path);
            }
            // Each output gets one tree holding a single branch at the incoming path.
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypeName), nameTree);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypeClass), classTree);
            DA.SetDataTree(Params.IndexOfOutputParam(spaceTypeColor), colorTree);
        }
    }
}
