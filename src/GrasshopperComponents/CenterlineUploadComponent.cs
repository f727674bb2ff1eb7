/*
 * Centerline upload reuses the custom geometry upload component. It supplies only the input name,
 * nickname and description, plus a worker that routes the geometry into the centerline group. That
 * is the group the Centerline component looks for when reading.
 */
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Drawing;

namespace Finch.GrasshopperComponents
{
    public class CenterlineUploadComponent : UploadCustomGeometry
    {
        public override string name => "Centerline";
        public override string nickName => "CLU";
        public override string description => "Centerline geometry to store on the variant. A single branch is used for every connected variant";

        public CenterlineUploadComponent() : base(
            "Centerline Upload",
            "Centerline Up",
            "Stores centerline geometry on a variant, readable again with the Centerline component",
            "Finch",
            FinchCategories.Geometry.ToString())
        {
            BaseWorker = new CenterlineUploadWorker(this);
        }

        public override Guid ComponentGuid => new Guid("C17260B2-AD4E-4C46-AE72-7B15B97A10B2");
        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.centerline_upload.png");
    }

    public class CenterlineUploadWorker : UploadCustomGeometry.UploadCustomGeometryWorker
    {
        /// <summary>
        /// Layer and group both use the name that CenterlineComponent passes to FindGeometryGroup,
        /// which is what lets uploaded centerlines be read back there.
        /// </summary>
        public override string GeometryLayerName => LayerHelper.centerlineGeometryGroupName;
        public override string GeometryGroupName => LayerHelper.centerlineGeometryGroupName;

        public CenterlineUploadWorker(GH_Component parent) : base(parent) { }

        /// <summary>
        /// Returns a fresh worker bound to the same parent, so each solve runs on its own instance.
        /// </summary>
        public override GrasshopperAsyncComponent.WorkerInstance Duplicate() => new CenterlineUploadWorker(Parent);

    }
}
