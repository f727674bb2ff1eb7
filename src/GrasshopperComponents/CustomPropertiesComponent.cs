/*
 * Publishes a project's custom property values as seven parallel Grasshopper trees, with one item
 * per program or space-type property value. The base class calls SolveForPackageAndPath once per
 * Finch data package. That method reads the variant stats stored under connectionPath and stops
 * with no output if they are absent. Otherwise CreateCustomPropertyTrees walks all programs first
 * and then all space types, matching each value's key against the project's property definitions.
 * Every item goes onto the single incoming branch path, so the seven trees stay aligned item for
 * item before each is written to the output found by its name string.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections.Generic;
using Finch.GrasshopperPlugin;
using Finch.Api;
using System.Drawing;

namespace Finch.GrasshopperComponents
{
    public class CustomPropertiesComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// Tells the base class which variant key to request from the upstream Finch component when
        /// a new connection is detected; it is the same key SolveForPackageAndPath reads back, so
        /// the two must stay equal.
        /// </summary>
        public override List<string> VariantData => new List<string>() { connectionPath };

        protected override string ComponentHelp => "Custom properties are extra fields defined per program or space type in the Finch web app, such as a required area per person. All seven outputs line up item for item, so item i of each describes the same property.<br/><br/>Display Name tells you which program or space type the property belongs to; Scope tells you which of the two it is. Value is what was entered, Calculated Result is what it works out to for this variant.";

        /// <summary>
        /// Each name serves twice: it registers an output in RegisterOutputParams and later finds
        /// that output's index through Params.IndexOfOutputParam, so both uses must read the same
        /// field.
        /// </summary>
        private readonly string propertyName = "Property Name";
        private readonly string scopeName = "Scope";
        private readonly string measureName = "Measure";
        private readonly string unitName = "Unit";
        private readonly string valueName = "Value";
        private readonly string displayNameName = "Display Name";
        private readonly string calculatedResultName = "Calculated Result";

        /// <summary>
        /// The seven trees are filled in lockstep: every Add on one is matched by an Add on the
        /// other six at the same path, which is what makes item i of each output describe the same
        /// property.
        /// </summary>
        private class CustomPropertyDataTrees
        {
            public DataTree<object> PropertyName = new DataTree<object>();
            public DataTree<object> Scope = new DataTree<object>();
            public DataTree<object> Measure = new DataTree<object>();
            public DataTree<object> Unit = new DataTree<object>();
            public DataTree<object> Value = new DataTree<object>();
            public DataTree<object> DisplayName = new DataTree<object>();
            public DataTree<object> CalculatedResult = new DataTree<object>();
        }

        private static readonly string connectionPath = "outputs/variant_stats";

        public CustomPropertiesComponent()
        : base("Custom Properties", "Custom Properties", "The custom properties defined on the programs and space types of a project", "Finch", FinchCategories.Data.ToString())
        {
        }

        public override Guid ComponentGuid => new Guid("bb727e19-dcb9-4d79-813d-9da42af95cbb");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.custom_properties.png");

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(propertyName, "PN", "Name of the custom property", GH_ParamAccess.tree);
            pManager.AddTextParameter(scopeName, "S", "Whether the property belongs to a program or to a space type", GH_ParamAccess.tree);
            pManager.AddTextParameter(measureName, "M", "What the property measures, for example area or count", GH_ParamAccess.tree);
            pManager.AddTextParameter(unitName, "U", "Unit the value is expressed in", GH_ParamAccess.tree);
            pManager.AddIntegerParameter(valueName, "V", "The value entered for the property in the Finch web app", GH_ParamAccess.tree);
            pManager.AddTextParameter(displayNameName, "DN", "Name of the program or space type this property belongs to", GH_ParamAccess.tree);
            pManager.AddTextParameter(calculatedResultName, "CR", "What the property works out to for this variant", GH_ParamAccess.tree);
        }


        /// <summary>
        /// If the package carries no variant stats, the method returns before any SetDataTree call,
        /// so this package contributes nothing to any output.
        /// </summary>
        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            VariantStats variantStats = GrasshopperHelper.GetVariantValue<VariantStats>(finchDataPackage.VariantData, connectionPath);
            if (variantStats == null) return;

            Project project = finchDataPackage.Project;
            CustomPropertyDataTrees dataTrees = CreateCustomPropertyTrees(project, variantStats, path);

            // Outputs are located by name rather than by fixed index, so reordering the
            // registrations in RegisterOutputParams does not break this mapping.
            DA.SetDataTree(Params.IndexOfOutputParam(propertyName), dataTrees.PropertyName);
            DA.SetDataTree(Params.IndexOfOutputParam(scopeName), dataTrees.Scope);
            DA.SetDataTree(Params.IndexOfOutputParam(measureName), dataTrees.Measure);
            DA.SetDataTree(Params.IndexOfOutputParam(unitName), dataTrees.Unit);
            DA.SetDataTree(Params.IndexOfOutputParam(valueName), dataTrees.Value);
            DA.SetDataTree(Params.IndexOfOutputParam(displayNameName), dataTrees.DisplayName);
            DA.SetDataTree(Params.IndexOfOutputParam(calculatedResultName), dataTrees.CalculatedResult);
        }
        /// <summary>
        /// Looks up variantStats.CustomProperties[programId][propertyId] and returns null as soon
        /// as any level is missing. For example, with CustomProperties {"p1": {"c1": 40}},
        /// programId "p1" and propertyId "c1" give 40, while "c2" or programId "p2" give null.
        /// </summary>
        private static object CalculatedResult(VariantStats variantStats, string programId, string propertyId)
        {
            // A program's Id can be null (see the DisplayName fallback below), so it is checked
            // before being used as a dictionary key.
            if (programId == null || variantStats.CustomProperties == null) return null;
            if (!variantStats.CustomProperties.TryGetValue(programId, out Dictionary<string, int> programResults) || programResults == null) return null;
            // The int is boxed to object so that the conditional has a common type with null.
            return programResults.TryGetValue(propertyId, out int result) ? (object)result : null;
        }

        private CustomPropertyDataTrees CreateCustomPropertyTrees(Project project, VariantStats variantStats, GH_Path dataPath)
        {
            CustomPropertyDataTrees propertyDataTrees = new CustomPropertyDataTrees();

            // Without definitions no value can be matched to a name, scope or unit, so seven empty
            // trees are returned.
            if (project.CustomProperties == null) return propertyDataTrees;

            if (project.Programs != null)
            {
                foreach (var program in project.Programs)
                {
                    if (program.CustomPropertyValues == null) continue;

                    foreach (var property in program.CustomPropertyValues)
                    {
                        // Find scans the definitions in order and takes the first whose Id equals
                        // the value's key; a value whose key has no definition is skipped, and
                        // nothing is added to any of the seven trees for it.
                        var customPropertyDefinition = project.CustomProperties.Find(x => x.Id == property.Key);
                        if (customPropertyDefinition == null) continue;

                        propertyDataTrees.PropertyName.Add(customPropertyDefinition.DisplayName, dataPath);
                        propertyDataTrees.Scope.Add(customPropertyDefinition.Scope, dataPath);
                        propertyDataTrees.Measure.Add(customPropertyDefinition.Measure, dataPath);
                        propertyDataTrees.Unit.Add(customPropertyDefinition.Unit, dataPath);
                        propertyDataTrees.Value.Add(property.Value, dataPath);
                        // Falls back from the display name to the Id and then to the literal
                        // "Unknown", so this tree always gets an item whenever the other six do.
                        propertyDataTrees.DisplayName.Add(program.DisplayName ?? program.Id ?? "Unknown", dataPath);
                        // Uses the program's own Id and the property key, so the result is
                        // specific to this program and property in this variant.
                        propertyDataTrees.CalculatedResult.Add(CalculatedResult(variantStats, program.Id, property.Key), dataPath);
                    }
                }
            }


            // Space-type entries are appended after every program entry, so in each tree the
            // program items come first.
            if (project.SpaceTypes != null)
            {
                foreach (var spaceType in project.SpaceTypes)
                {
                    if (spaceType.CustomPropertyValues == null) continue;

                    foreach (var property in spaceType.CustomPropertyValues)
                    {
                        var customPropertyDefinition = project.CustomProperties.Find(x => x.Id == property.Key);
                        if (customPropertyDefinition == null) continue;

                        propertyDataTrees.PropertyName.Add(customPropertyDefinition.DisplayName, dataPath);
                        propertyDataTrees.Scope.Add(customPropertyDefinition.Scope, dataPath);
                        propertyDataTrees.Measure.Add(customPropertyDefinition.Measure, dataPath);
                        propertyDataTrees.Unit.Add(customPropertyDefinition.Unit, dataPath);
                        propertyDataTrees.Value.Add(property.Value, dataPath);
                        // Unlike the program branch, spaceType.DisplayName is added as it is, with
                        // no fallback to an Id or "Unknown".
                        propertyDataTrees.DisplayName.Add(spaceType.DisplayName, dataPath);
                        propertyDataTrees.CalculatedResult.Add(null, dataPath); // space types do not have a calculated result
                    }
                }
            }

            return propertyDataTrees;
        }
    }
}
