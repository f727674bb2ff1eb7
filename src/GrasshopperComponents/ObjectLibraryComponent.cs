/*
 * Fetches the caller's personal object library or an organization's library from Finch, and
 * spreads each object across six output trees with one branch per object. GetData copies the four
 * inputs into fields on the component, DoWork reads those fields and fills the component's trees,
 * and SetData publishes the trees, so the three steps share state and run in that order. DoWork
 * first lists the library, narrowed by tag in the server call, then filters by name locally, then
 * fetches each remaining object in full by id. Branch {i} in every output holds the i-th object
 * whose fetch succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using System.Threading.Tasks;

namespace Finch.GrasshopperComponents
{
    public class ObjectLibraryComponent : GrasshopperAsyncComponent.GH_AsyncComponent
    {
        /// <summary>
        /// These display names are also the keys passed to IndexOfInputParam and IndexOfOutputParam
        /// in the worker, so renaming one changes both the label and every lookup.
        /// </summary>
        public static readonly string organizationName = "Organization";
        public static readonly string filterName = "Filter";
        public static readonly string loadName = "Load Objects";
        public static readonly string tagFilterName = "Tag";
        public static readonly string object2dName = "Object 2d";
        public static readonly string innerBoundsName = "Inner Bounds";
        public static readonly string outerBoundsName = "Outer Bounds";
        public static readonly string tagsName = "Tags";
        public static readonly string idsName = "Id";
        public static readonly string namesName = "Name";

        /// <summary>
        /// GetData writes these input values and DoWork and RefreshObjectLibrary read them. GetData
        /// resets them to null or false first, so an unconnected input reads as null instead of
        /// keeping the previous solve's value.
        /// </summary>
        public string organization;
        public string nameFilter;
        public string tagFilter;
        public bool load;

        /// <summary>
        /// RefreshObjectLibrary sets this summary list. DoWork filters it by name and then fetches
        /// each entry again in full.
        /// </summary>
        public List<FurnitureObject> planObjects;

        public override Guid ComponentGuid => new Guid("95c62bc7-249c-4cc9-a185-d19b711b99a3");

        // The library of object definitions you can draw on, not the objects placed in a variant. All six outputs
        // line up item for item, so item i of each describes the same object.
        protected override string HelpDescription =>
            GrasshopperHelper.BuildHelp(new[]
            {
                Description,
                "The library of object <i>definitions</i> you can draw on, not the objects placed in a variant. " +
                "For those use Objects In Variant and Objects Position. This component takes no Finch Data input; " +
                "it is scoped by organization instead." +
                "<br/><br/>" +
                "All six outputs line up item for item, so item i of each describes the same object." +
                "<br/><br/>" +
                "Every input is optional. Leave Organization blank for your personal objects. Filter matches on name " +
                "with * as a wildcard: bed* starts with bed, *bed* has bed anywhere. Tag Filter narrows to a single " +
                "tag. Load is a trigger that fetches the list." +
                "<br/><br/>" +
                "Keep the Id output if you intend to edit an object: feeding it back into Object Library Upload " +
                "updates that object instead of creating a new one."
            });

        /// <summary>
        /// These output trees persist on the component between solves. DoWork fills them and
        /// SetData hands them to the outputs, all keyed by the same GH_Path(i).
        /// </summary>
        public DataTree<string> names = new DataTree<string>();
        public DataTree<object> innerBounds = new DataTree<object>();
        public DataTree<object> outerBounds = new DataTree<object>();
        public DataTree<object> object2d = new DataTree<object>();

        public DataTree<string> tags = new DataTree<string>();

        public DataTree<string> ids = new DataTree<string>();
        
        public ObjectLibraryComponent()
          : base("Object Library", "Object Library",
              "Lists the objects in your personal or organization library, with geometry, bounds, tags and ids",
              "Finch", FinchCategories.Libraries.ToString())
        {
            // The worker reaches the fields above by casting its Parent back to
            // ObjectLibraryComponent.
            BaseWorker = new ObjectLibraryWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.object_library.png");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(organizationName
                , "O"
                , "Organization (leave blank to get your personal Objects)"
                , GH_ParamAccess.item);
            // An optional input lets the component solve while it is unconnected, and GetData then
            // leaves the matching field null.
            Params.Input[Params.IndexOfInputParam(organizationName)].Optional = true;
            

            pManager.AddTextParameter(filterName
                , "F"
                , "Filter Objects by name, use * as a wild card(ex. bed* (starts with bed), *bed* (has bed anywhere in the name)"
                , GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(filterName)].Optional = true;

            pManager.AddTextParameter(tagFilterName
                , "TF"
                , "Filter Objects by a tag"
                , GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(tagFilterName)].Optional = true;

            pManager.AddBooleanParameter(loadName
                , "L"
                , "Load Objects"
                , GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(loadName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(object2dName, "2d", "The 2d symbol geometry of the object", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(innerBoundsName, "IB", "Inner bounds: the footprint of the object itself", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(outerBoundsName, "OB", "Outer bounds: footprint plus the clearance needed to use the object", GH_ParamAccess.tree);
            pManager.AddTextParameter(tagsName, "T", "Tags on the object, the values Tag Filter matches against", GH_ParamAccess.tree);
            pManager.AddTextParameter(namesName, "N", "Name of the object", GH_ParamAccess.tree);
            pManager.AddTextParameter(idsName, "ID", "Object id. Feed it back into Object Library Upload to update this object instead of creating a new one", GH_ParamAccess.tree);
        }

        public class ObjectLibraryWorker : WorkerInstance
        {
            public ObjectLibraryWorker(GH_Component parent) : base(parent)
            {
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                var parent = (ObjectLibraryComponent)Parent;

                // When Load is false the trees are not cleared, so SetData republishes whatever
                // the last load produced.
                if(!parent.load) return;

                parent.names.Clear();
                parent.innerBounds.Clear();
                parent.outerBounds.Clear();
                parent.object2d.Clear();
                parent.tags.Clear();
                parent.ids.Clear();

                // This blocks the worker until planObjects is set, because the name filter below
                // reads it.
                var task = RefreshObjectLibrary();
                task.Wait();

                var objects = new List<FurnitureObject>();
                // With no filter every listed object is kept, and objects then refers to
                // planObjects itself rather than to a copy.
                if (parent.nameFilter == null || parent.nameFilter == "") objects = parent.planObjects;
                else
                {
                    foreach (var o in parent.planObjects)
                    {
                        // Both the name and the pattern are lowercased, so matching ignores case.
                        // For example, filter "Bed*" becomes "bed*" and is tested against
                        // "bedsingle" for an object named "BedSingle".
                        if (Regex.IsMatch(o.Name.ToLower(), GrasshopperHelper.WildCardToRegular(parent.nameFilter.ToLower())))
                        {
                            objects.Add(o);
                        }
                    }
                }

                int count = 0;
                // Done is called either here or after the loop. An empty result leaves all six
                // trees empty.
                if (objects.Count == 0) Done("ObjectLibraryComponent:No Objects Found");
                else
                {
                    foreach (var furnitureObject in objects)
                    {
                        // Progress is count over total, reported before each fetch. With 4 objects
                        // it reports 0, 0.25, 0.5 and 0.75. Because count advances only on a
                        // successful fetch, skipped objects hold progress back.
                        ReportProgress(Id, count/(double)objects.Count);

                        // The listed entry is only a summary. Each object is fetched again by id,
                        // one blocking request at a time, to get its bounds, 2d shape and tags.
                        Task<FurnitureObject> fetchTask = SyncHelper.FetchPlanObject(furnitureObject.Id, RhinoHelper.PluginConfig);
                        fetchTask.Wait();
                        FurnitureObject o = fetchTask.Result;
                        // Skipping before count++ keeps branch paths dense. If the second of three
                        // fetches returns null, the third object lands on {1}, not {2}.
                        if(o == null) continue;

                        var path = new GH_Path(count);

                        parent.names.Add(o.Name, path);

                        var innerBounds = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(o.Bounds);
                        // When conversion yields no list a null item is added, so the branch still
                        // exists and the trees stay aligned by path.
                        if (innerBounds is List<object> innerBoundsList) parent.innerBounds.AddRange(innerBoundsList, path);
                        else parent.innerBounds.Add(null, path);

                        var outerBounds = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(o.AccessibilityBounds);
                        if (outerBounds is List<object> outerBoundsList) parent.outerBounds.AddRange(outerBoundsList, path);
                        else parent.outerBounds.Add(null, path);

                        // Shape2d is checked for null before conversion, and an empty conversion
                        // result also gets a null placeholder.
                        var object2d = o.Shape2d == null ? null : GrasshopperHelper.ConvertFinchGeometryToRhinoGeometries(o.Shape2d);
                        if (object2d != null && object2d.Count > 0)
                        {
                            parent.object2d.AddRange(object2d, path);
                        }
                        else parent.object2d.Add(null, path);

                        var tagsList = new List<string>();
                        // An object without tags gets an empty tag list rather than a null
                        // placeholder.
                        if (o.Tags != null)
                        {
                            foreach (var tag in o.Tags)
                            {
                                tagsList.Add(tag);
                            }
                        }
                        parent.tags.AddRange(tagsList, path);
                        parent.ids.Add(o.Id, path);
                        count++;
                    }
                    Done("ObjectLibraryComponent:All done");
                }
            }

            private async Task RefreshObjectLibrary()
            {
                var parent = (ObjectLibraryComponent)Parent;

                // A null organization, meaning the input was left blank, lists the personal
                // library. Otherwise the name is first resolved to an id. The tag filter goes to
                // the server in both cases.
                if (parent.organization != null)
                {
                    var organizationId = await SyncHelper.GetOrganizationId(parent.organization, RhinoHelper.PluginConfig);
                    parent.planObjects = await SyncHelper.FetchPlanObjects(organizationId, parent.tagFilter, RhinoHelper.PluginConfig);
                }
                else
                {
                    parent.planObjects = await SyncHelper.FetchPlanObjects(parent.tagFilter, RhinoHelper.PluginConfig);
                }
            }

            public override WorkerInstance Duplicate() => new ObjectLibraryWorker(Parent);

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                var parent = (ObjectLibraryComponent)Parent;

                parent.organization = null;
                parent.nameFilter = null;
                parent.tagFilter = null;
                parent.load = false;

                // Each GetData call leaves its field untouched when the input has no data, so the
                // reset above is what makes a blank input mean null.
                DA.GetData(Params.IndexOfInputParam(loadName), ref parent.load);
                DA.GetData(Params.IndexOfInputParam(organizationName), ref parent.organization);
                DA.GetData(Params.IndexOfInputParam(filterName), ref parent.nameFilter);
                DA.GetData(Params.IndexOfInputParam(tagFilterName), ref parent.tagFilter);
            }

            public override void SetData(IGH_DataAccess DA)
            {
                var parent = (ObjectLibraryComponent)Parent;

                // Output indexes are looked up by name, so the order here need not match the
                // registration order.
                DA.SetDataTree(parent.Params.IndexOfOutputParam(namesName), parent.names);

                DA.SetDataTree(parent.Params.IndexOfOutputParam(innerBoundsName), parent.innerBounds);

                DA.SetDataTree(parent.Params.IndexOfOutputParam(outerBoundsName), parent.outerBounds);

                DA.SetDataTree(parent.Params.IndexOfOutputParam(tagsName), parent.tags);

                DA.SetDataTree(parent.Params.IndexOfOutputParam(object2dName), parent.object2d);

                DA.SetDataTree(parent.Params.IndexOfOutputParam(idsName), parent.ids);
            }
        }
    }
}
