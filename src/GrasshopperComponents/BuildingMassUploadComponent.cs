/*
 * Collects building mass geometry from a tree input and uploads it to each variant as the input
 * the variant is generated from. The worker's GetData reads the whole geometry tree into a field,
 * and ConvertToVariantData reads that field once per Finch data branch path. It picks the matching
 * branch, or the sole branch when the tree has just one. CreateBuildingMassWrapper converts breps,
 * extrusions and meshes into Finch meshes. All meshes for a branch go into one VariantDataWrapper
 * at the building mass input key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;

namespace Finch.GrasshopperComponents
{
    public class BuildingMassUploadComponent : FinchUploader
    {
        public override Guid ComponentGuid => new("16FA7604-1ED4-46C9-A1EB-748A5A9D1A1B");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.building_mass_upload.png");

        public static readonly string buildingMassName = "Building Mass";

        protected override string ComponentHelp =>
            "One pass per Finch Data branch, with Building Mass read at that same branch path. " +
            "A Building Mass tree with exactly one branch is used for every variant; otherwise a " +
            "variant with no matching branch is an error, not a silent skip." +
            "<br/><br/>" +
            "This uploads the <i>input</i> the variant is generated from, not a result. After it " +
            "lands, regenerate the variant in Finch to see buildings, stories and units change." +
            "<br/><br/>" +
            "Building masses authored in the Finch web app are owned by the web app and are not " +
            "round-tripped through Grasshopper, so read them with the Building component rather " +
            "than sending them back here.";

        public BuildingMassUploadComponent() : base("Building Mass Upload", "Building Mass Up",
            "Uploads building mass geometry as the input a variant is generated from", "Finch", FinchCategories.Hierarchy.ToString())
        {
            // The worker does the conversion; Duplicate builds new ones from the same parent.
            BaseWorker = new BuildingMassUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Added before the base inputs; the worker finds it by name, not by position.
            pManager.AddGeometryParameter(buildingMassName, "BM", $"Closed meshes or breps, one per building. A single branch is used for every connected variant", GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }

        public class BuildingMassUploadWorker : FinchUploaderWorker
        {
            /// <summary>
            /// Replaced wholesale by GetData; until then it is an empty structure, so
            /// ConvertToVariantData finds no branches.
            /// </summary>
            GH_Structure<IGH_GeometricGoo> buildingMasses = new();

            public BuildingMassUploadWorker(GH_Component parent) : base(parent) { }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                // Null when the tree has no branch at this path.
                var buildingMassBranch = buildingMasses.get_Branch(branchPath) as List<IGH_GeometricGoo>;
                var thisComponent = Parent as BuildingMassUploadComponent;
                // Example: a mass tree with the single branch {0} serves variants at {0}, {1} and
                // {2}; a tree with branches {0} and {1} reports an error for a variant at {2}. If
                // the only branch exists but is empty, it is picked again and nothing is uploaded,
                // with no error.
                if (buildingMassBranch == null || buildingMassBranch.Count == 0)
                {
                    if (buildingMasses.Branches.Count == 1)
                    {
                        buildingMassBranch = buildingMasses.Branches[0];
                    }
                    else
                    {
                        // After the error this still returns an empty list rather than throwing.
                        thisComponent.AddError($"No building mass found for path {branchPath}", GH_RuntimeMessageLevel.Error);
                    }
                }

                var packageVariantData = new List<VariantDataWrapper>();
                if (buildingMassBranch != null && buildingMassBranch.Count > 0)
                {
                    GrasshopperHelper.Debug("UploadBuildingMass");
                    packageVariantData.AddRange(CreateBuildingMassWrapper(buildingMassBranch));
                }

                return packageVariantData;
            }

            /// <summary>
            /// The new worker starts with an empty mass tree; GetData fills it.
            /// </summary>
            public override GrasshopperAsyncComponent.WorkerInstance Duplicate() => new BuildingMassUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var thisComponent = Parent as BuildingMassUploadComponent;
                // The out parameter replaces the field, so no branch from an earlier run survives.
                DA.GetDataTree(thisComponent.Params.IndexOfInputParam(buildingMassName), out buildingMasses);
                base.GetData(DA, Params);
            }

            /// <summary>
            /// Breps, extrusions and meshes all go up as finch meshes.
            /// </summary>
            private List<VariantDataWrapper> CreateBuildingMassWrapper(List<IGH_GeometricGoo> buildingMassBranch)
            {
                // This local list shadows the worker field of the same name, so inside this method
                // the name means the converted meshes.
                var buildingMasses = new List<GeometryBase>();
                foreach (var goo in buildingMassBranch)
                {
                    // Goo of any other type, such as curves or points, matches no case and is
                    // dropped without a message.
                    switch (goo)
                    {
                        case GH_Brep gh_brep:
                            var brepMesh = GeometryHelper.ToFinchGeometry(gh_brep.Value);
                            if (brepMesh != null) buildingMasses.Add(brepMesh);
                            break;

                        case GH_Extrusion gh_extrusion:
                            // An extrusion is cast to a brep first so that it goes through the
                            // same brep-to-Finch conversion as a plain brep.
                            var extrudedBrep = new GH_Brep();
                            // A failed cast throws, which ends conversion for the whole branch
                            // rather than skipping one item.
                            if (!extrudedBrep.CastFrom(gh_extrusion)) throw new Exception("Failed to convert Extrusion to a Brep");

                            var extrusionMesh = GeometryHelper.ToFinchGeometry(extrudedBrep.Value);
                            if (extrusionMesh != null) buildingMasses.Add(extrusionMesh);
                            break;

                        case GH_Mesh gh_mesh:
                            var finchMesh = GrasshopperHelper.ToFinchGeometry(gh_mesh);
                            // Inside the switch, continue moves on to the next goo in the branch.
                            if (finchMesh == null) continue;

                            buildingMasses.Add(finchMesh);
                            // Only Mesh results are logged with counts; any other non-null result
                            // was already added above.
                            if (finchMesh is Mesh mesh)
                            {
                                GrasshopperHelper.Debug($"UploadBuildingComponent found Mesh v:({mesh.vertices.Length}) f:({mesh.faces.Length})");
                            }
                            else
                            {
                                GrasshopperHelper.Debug("UploadBuildingComponent finch mesh was null");
                            }
                            break;
                    }
                }

                var packageVariantData = new List<VariantDataWrapper>();
                // No wrapper at all when nothing converted, so an all-curve branch uploads
                // nothing.
                if (buildingMasses.Count > 0)
                {
                    // Weight is the mesh count, so three breps and one curve give a weight of 3.
                    var variantData = new VariantDataWrapper
                    {
                        VariantData = buildingMasses,
                        VariantDataPath = BuildingMassPath,
                        VariantDataType = BuildingMassType,
                        Weight = buildingMasses.Count
                    };
                    packageVariantData.Add(variantData);
                }
                return packageVariantData;
            }

            /// <summary>
            /// The upload key and type string under which every mass list for a branch is sent.
            /// </summary>
            private static readonly string BuildingMassPath = "inputs/building_mass";
            private static readonly string BuildingMassType = "array<mesh>";
        }
    }
}
