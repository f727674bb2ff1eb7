/*
 * Base for upload components that write user geometry into a named sub-group of a variant's
 * context input. GetData reads the geometry tree into the worker before the base class reads its
 * own inputs. ConvertToVariantData then runs per Finch Data branch: it fetches the variant's
 * current context group, finds or appends the sub-group, replaces that sub-group's items with the
 * converted geometry and returns the whole context group under one path. Subclasses supply the
 * input parameter's name, nickname and description, and the group names.
 */
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel.Data;

namespace Finch.GrasshopperComponents
{
    public abstract class UploadCustomGeometry : FinchUploader
    {
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.logo_24x24.png");

        protected override string ComponentHelp => "One pass per Finch Data branch, with the geometry input read at that same branch path. A geometry tree with exactly one branch is used for every connected variant.<br/><br/>This geometry is stored on the variant as-is; Finch does not generate anything from it and regenerating the variant will not change it. Uploading replaces whatever was stored before, so an empty input clears it.";

        public abstract class UploadCustomGeometryWorker : FinchUploaderWorker
        {
            /// <summary>
            /// Filled by GetData and looked up per branch path in ConvertToVariantData, so GetData
            /// must run first for the tree to hold this solve's input.
            /// </summary>
            GH_Structure<IGH_GeometricGoo> geometryBranches = new GH_Structure<IGH_GeometricGoo>();

            public UploadCustomGeometryWorker(GH_Component parent) : base(parent)
            {

            }

            public abstract string GeometryLayerName{ get; }
            public abstract string GeometryGroupName{ get; }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                // An exact path match comes first; failing that, a tree with a single branch is
                // reused for every variant, e.g. one branch {0} against Finch Data paths {0} and
                // {1}.
                var branch = geometryBranches.get_Branch(branchPath) as List<IGH_GeometricGoo>;
                if (branch == null && geometryBranches.Branches.Count == 1)
                {
                    branch = geometryBranches.Branches[0];
                }

                var dataPackages = finchDataPackages.get_Branch(branchPath) as List<IGH_Goo>;
                // Only the first package on the Finch Data branch is used to pick the variant id.
                var dataPackage = dataPackages[0] as FinchDataPackageType;
                var variantId = dataPackage.Value.Variant.Id;
                // The manifest fetch has to finish before the input fetch, which takes its result;
                // both tasks are waited on synchronously.
                var fetchManifestDataTask = SyncHelper.FetchManifestData(variantId, RhinoHelper.PluginConfig);
                fetchManifestDataTask.Wait();
                var fetchTask = SyncHelper.FetchInputVariantData(fetchManifestDataTask.Result, new[] { "inputs/context" }, RhinoHelper.PluginConfig);
                fetchTask.Wait();
                var inputs = fetchTask.Result;
                GeometryGroup geometryGroup;
                // A variant with no context yet gets an empty root group, so the find-or-add step
                // below always has a parent to attach to.
                if (inputs.ContainsKey("inputs/context"))
                    geometryGroup = inputs["inputs/context"].Value as GeometryGroup;
                else
                {
                    geometryGroup = new GeometryGroup
                    {
                        items = new GeometryBase[] { },
                        Name = "custom geometry"
                    };
                    var variantData = new VariantData
                    {
                        Value = geometryGroup,
                        Type = "context"
                    };
                    inputs.Add("inputs/context", variantData);
                }

                var customGeometry = GrasshopperHelper.FindGeometryGroup(GeometryGroupName, geometryGroup);
                // When the search returns the root itself, no matching sub-group exists; a new one
                // is appended after the root's existing children, which keep their order.
                if (customGeometry == geometryGroup)//not found, adding
                {
                    var children = geometryGroup.items.ToList();
                    customGeometry = new
                        GeometryGroup
                        {
                            Name = GeometryLayerName,
                            Color = ""
                        };
                    children.Add(customGeometry);
                    geometryGroup.items = children.ToArray();
                }
                // Items are replaced, not merged, so an empty branch clears the sub-group, while
                // sibling groups fetched with the context are sent back as they were.
                customGeometry.items = GrasshopperHelper.ToFinchGeometries(branch).ToArray();
                var result = new VariantDataWrapper
                {
                    VariantData = geometryGroup,
                    VariantDataPath = "inputs/context",
                    VariantDataType = "context",
                    Weight = customGeometry.items.Count()
                };
                return new List<VariantDataWrapper>() { result };
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = Parent as UploadCustomGeometry;
                
                // The input is found by the subclass-supplied name, the same one used when
                // registering it.
                DA.GetDataTree(Parent.Params.IndexOfInputParam(parent.name), out geometryBranches);
                base.GetData(DA, Params);
            }
        }

        public UploadCustomGeometry(string name, string nickname, string description, string category, string subcategory) : base(name, nickname, description, category, subcategory)
        {

        }
        public abstract string name { get; }
        public abstract string nickName { get; }
        public abstract string description { get; }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The geometry input is registered before the base class's inputs.
            pManager.AddGeometryParameter(name, nickName, description, GH_ParamAccess.tree);
            base.RegisterInputParams(pManager);
        }
    }
}
