/*
 * Specialises the shared custom geometry upload for gridlines. The component supplies its names,
 * GUID and icon, and the worker directs the upload into the gridline group.
 */
using Finch.Api.Geometry;
using Finch.GrasshopperComponents.CustomGeometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System;
using Rhino;

namespace Finch.GrasshopperComponents
{
    public class GridlinesUploadComponent : UploadCustomGeometry
    {
        public override string name => "Grid Lines";
        public override string nickName => "GL";
        public override string description => "Grid Lines";



        public GridlinesUploadComponent() : base("Grid Lines Upload", "Gridlines Up",
            "Stores gridline geometry on a variant, readable again with the Gridlines component",
            "Finch", FinchCategories.Geometry.ToString())
        {
            BaseWorker = new GridlinesUploadWorker(this);

        }

        public override Guid ComponentGuid => new Guid("4C28421A-78A9-4F81-8A2E-910DE4C7E4C0");

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.gridlines_upload.png");
            }
        }



    }

    public class GridlinesUploadWorker : UploadCustomGeometry.UploadCustomGeometryWorker
    {

        /// <summary>
        /// Layer and group are both the LayerHelper gridline name, which is the group the Gridlines
        /// component searches for when it reads the data back.
        /// </summary>
        public override string GeometryLayerName => LayerHelper.gridLinesGeometryGroupName;
        public override string GeometryGroupName => LayerHelper.gridLinesGeometryGroupName;

        public GridlinesUploadWorker(GH_Component parent) : base(parent) { }

        /// <summary>
        /// Returning a GridlinesUploadWorker keeps the gridline overrides on every copy the async
        /// base creates.
        /// </summary>
        public override GrasshopperAsyncComponent.WorkerInstance Duplicate() { return new GridlinesUploadWorker(Parent); }

    }
}
