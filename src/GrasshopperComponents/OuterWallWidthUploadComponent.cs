/*
 * A Grasshopper uploader that takes one outer wall width in mm and packs it as variant data under
 * the outer wall width input path. The component creates its worker in the constructor. GetData
 * stores the input value in the worker, and ConvertToVariantData later validates it and builds the
 * upload entry from it. A width of zero or less produces an error and no data.
 */
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using System.Collections.Generic;

namespace Finch.GrasshopperComponents
{
    public class OuterWallWidthUploadComponent : FinchUploader
    {
        public OuterWallWidthUploadComponent() : base("Outer Wall Width Upload", "Wall Width", "Sets the outer wall width for all buildings in a Variant", "Finch", FinchCategories.Geometry.ToString())
        {
            // The worker holds the per-solve state. The base uploader uses it to read inputs and
            // produce the data.
            BaseWorker = new OuterWallWidthUploadWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(wallWidthName, "WW", "Outer wall width in mm, a single positive number applied to every building in the variant", GH_ParamAccess.item);
            base.RegisterInputParams(pManager);
        }

        public override Guid ComponentGuid => new Guid("A3F1B8D2-6E4C-4A9F-B7D5-2C8E9F1A3B5D");
        protected override string ComponentHelp => "Takes a single number, not a tree: one outer wall width applies to every building in the variant. Read the current value from the Building component's Outer Wall Width output, which reports 350mm when the variant has none set.<br/><br/>The width must be positive. This is an input the variant is generated from, so regenerate the variant in Finch afterwards to see the walls change.";

        public static readonly string wallWidthName = "Wall Width";

        public class OuterWallWidthUploadWorker : FinchUploaderWorker
        {
            private double wallWidth;

            public OuterWallWidthUploadWorker(GH_Component parent) : base(parent) { }

            public override List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath)
            {
                var parent = this.Parent as OuterWallWidthUploadComponent;

                // Zero and negative widths are rejected. A worker that never received a value also
                // fails here, because the double field defaults to 0. The error goes on the
                // parent's list and null means nothing is uploaded for this branch.
                if (wallWidth <= 0)
                {
                    parent.Errors.Add((
                        $"Wall width must be a positive number (got {wallWidth}mm)",
                        GH_RuntimeMessageLevel.Error));
                    return null;
                }

                var variantDataList = new List<VariantDataWrapper>();
                // A single key carries the width, so every branch uploads the same one-field
                // payload.
                var variant = new Dictionary<string, object>()
                {
                    { "outerWallWidth", wallWidth },
                };

                variantDataList.Add(new VariantDataWrapper
                {
                    VariantData = variant,
                    VariantDataPath = OuterWallWidthPath,
                    VariantDataType = uploadOuterWallWidthDataType,
                    Weight = 1
                });
                return variantDataList;
            }

            /// <summary>
            /// The copy starts with wallWidth at 0. It must run GetData before converting, or the
            /// check above rejects it.
            /// </summary>
            public override WorkerInstance Duplicate() => new OuterWallWidthUploadWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = this.Parent as OuterWallWidthUploadComponent;

                // The value is read as a single item into the field that ConvertToVariantData
                // checks.
                DA.GetData(parent.Params.IndexOfInputParam(OuterWallWidthUploadComponent.wallWidthName), ref wallWidth);

                base.GetData(DA, Params);
            }

            private static readonly string OuterWallWidthPath = "inputs/outer_wall_width";
        }
    }
}
