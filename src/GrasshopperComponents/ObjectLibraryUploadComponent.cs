/*
 * Declares the inputs for creating or updating object definitions in a personal or organization
 * library. The sending itself happens in the FinchSendAsyncComponent base, which receives the
 * worker and the Send input's name. Name, 2d geometry, bounds and tags are trees matched per
 * branch path, Id chooses update over create, and Organization is a single item.
 */
using System;
using System.Drawing;
using Finch.Api;
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Finch.GrasshopperComponents
{
    public class ObjectLibraryUploadComponent : GrasshopperAsyncComponent.FinchSendAsyncComponent
    {
        /// <summary>
        /// IndexOfInputParam lookups use these instance strings exactly, including the trailing
        /// space in the tags name, so any change here must match every lookup.
        /// </summary>
        public readonly string shape2dName = "Object 2d";
        public readonly string innerBoundsName = "Inner Bounds";
        public readonly string outerBoundsName = "Outer Bounds";
        public readonly string nameName = "Name";
        public readonly string idName = "Id";
        public readonly string tagsName = "Tags ";
        public readonly string organizationName = "Organization";
        public readonly string sendName = "Send";

        /// <summary>
        /// Exposes this component's Send input name to the base class.
        /// </summary>
        public override string SendName => sendName;

        protected override string ComponentHelp =>
            "<b>Matching</b><br/>" +
            "Strict. The Name tree drives the upload, and 2d Object, Inner Bounds, Outer Bounds and Tags are each " +
            "read at the <i>same</i> branch path. There is no single-branch fallback, so build all of them with the " +
            "same tree structure, one branch per object." +
            "<br/><br/>" +
            "<b>Create or update</b><br/>" +
            "Leave Id empty to create new objects. Supply an Id, taken from the Id output of the Object Library " +
            "component, to overwrite that object instead. Getting this wrong is how you end up with duplicates " +
            "rather than an edit." +
            "<br/><br/>" +
            "<b>Scope</b><br/>" +
            "Leave Organization blank to upload to your personal library. Naming an organization uploads to the " +
            "shared library, where everyone in it sees the change." +
            "<br/><br/>" +
            "Inner Bounds, Outer Bounds, Tags, Id and Organization are optional.";

        public ObjectLibraryUploadComponent()
          : base("Object Library Upload", "Object Library Up",
              "Creates or updates objects in your personal or organization library",
              "Finch", FinchCategories.Libraries.ToString())
        {
            // The worker, not the component, carries out each upload run.
            BaseWorker = new ObjectLibraryUploadWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.object_library_upload.png");

        public override Guid ComponentGuid => new Guid("0c287a6c-9df0-436c-90f9-5dc1c25320a5");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only the 2d geometry and Name inputs are required. Each Optional flag is set right
            // after its parameter is added, found again by the name just registered.
            pManager.AddGeometryParameter(shape2dName, "2d", "The 2d symbol geometry, one branch per object, matched to Name by branch path", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(innerBoundsName, "IB", "Optional. Footprint of the object itself, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(innerBoundsName)].Optional = true;
            pManager.AddGeometryParameter(outerBoundsName, "OB", "Optional. Footprint plus the clearance needed to use the object, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(outerBoundsName)].Optional = true;
            pManager.AddTextParameter(tagsName, "T", "Optional. Tags to attach, matched to Name by branch path", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(tagsName)].Optional = true;
            pManager.AddTextParameter(nameName, "N", "Name of the object. Drives the matching: every other geometry input is read at these branch paths", GH_ParamAccess.tree);
            // Id is a tree like Name, so each object's id sits at the same branch path as its
            // name.
            pManager.AddTextParameter(idName, "ID", "The Id of the Object. Only needed when updating an existing Object, you can find it in the Object Library Compounent Id output", GH_ParamAccess.tree);
            Params.Input[Params.IndexOfInputParam(idName)].Optional = true;
            pManager.AddTextParameter(organizationName, "O", "Optional. Organization to upload to; leave blank for your personal library", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;
            // The base registers its own inputs after these seven, so they come last on the
            // component.
            base.RegisterInputParams(pManager);
        }

        /// <summary>
        /// No outputs are registered, because the component only sends.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }
    }
}
