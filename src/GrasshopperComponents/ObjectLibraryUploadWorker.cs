/*
 * Uploads furniture objects built from Grasshopper data trees to the Finch API on a background
 * worker. GetData reads the shape, bounds, name, id and tag trees and an optional organization
 * name, then DoWork walks each path of the names tree. For each path it either creates a new
 * object through SyncHelper (personal, or under the matched organization) or wraps the given id
 * for an update, fills it with CreateDataForObject, and uploads it. Each upload's returned string
 * is registered on the parent component, whose ActionIdStatus is cleared before the loop. The
 * organization list is cached in a static field, so all worker instances share it.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Special;
using Rhino;
using Finch.GrasshopperPlugin;
using Finch.Api;
using Finch.GrasshopperComponents;
using System.Linq;
using System.Collections;
using Rhino.DocObjects;
using System.Threading.Tasks;

namespace Finch.GrasshopperComponents
{
    public class ObjectLibraryUploadWorker : GrasshopperAsyncComponent.FinchSendAsyncWorker
    {
        /// <summary>
        /// Input trees filled by GetData; branches are matched by path, so the shape, bounds, id
        /// and tag branches at a path belong to the object named at that same path in names.
        /// </summary>
        protected GH_Structure<IGH_GeometricGoo> shape2ds;
        protected GH_Structure<IGH_GeometricGoo> innerBounds;
        protected GH_Structure<IGH_GeometricGoo> outerBounds;
        protected GH_Structure<GH_String> names;
        protected GH_Structure<GH_String> ids;
        protected GH_Structure<GH_String> tags;
        protected GH_String organization;

        /// <summary>
        /// Loaded on the first DoWork that finds it null and then reused by every worker instance;
        /// nothing shown here refreshes it.
        /// </summary>
        protected static List<Organization> organizations;

        public ObjectLibraryUploadWorker(GH_Component _parent) : base(_parent) { }

        public override void DoWork(Action<string,double> ReportProgress, Action<string> Done)
        {
            // The base call runs first and sendData is checked right after it, so no analytics,
            // API calls or progress happen when sendData is false.
            base.DoWork(ReportProgress, Done);
            if (!sendData) return;
            AnalyticsHelper.Track("gh_upload_furniture");
            ObjectLibraryUploadComponent comp = Parent as ObjectLibraryUploadComponent;
            try
            {
                if(organizations == null)
                {
                    // Wait blocks this worker thread, and a failed request surfaces at Result or
                    // Wait and is caught by the handler below.
                    Task<List<Organization>> orgQueryTask = SyncHelper.GetOrganizations(RhinoHelper.PluginConfig);
                    orgQueryTask.Wait();
                    organizations = orgQueryTask.Result;
                }

                Organization org = null;
                // If multiple shape2ds paths, create multiple furniture objects
                if (organization != null)
                {
                    // Exact, case-sensitive name match; the first organization with that name
                    // wins.
                    org = organizations.Find(o => o.Name == organization.Value);
                    if(org == null)
                    {
                        // An unmatched name leaves org null, so objects without an id are then
                        // created as personal objects.
                        LogHelper.Debug($"Organization {organization.Value} not found");
                    }
                }
                // Progress is curr / pathCount reported before each upload; with 4 paths the
                // values are 0, 0.25, 0.5 and 0.75.
                int pathCount = names.PathCount;
                int curr = 0;

                // Clear previous action log  
                comp.ActionIdStatus.Clear();
                // Only paths present in names are processed; branches in the other trees at paths
                // with no name are ignored.
                foreach (GH_Path path in names.Paths)
                {
                    ReportProgress(Id, (double)curr / pathCount);
                    // Only the first name in the branch is used, and the branch must hold at least
                    // one item.
                    string objName = names[path, 0].Value;
                    string existingId = null;
                    // Update needs an id
                    if (ids.PathExists(path) && ids.get_Branch(path).Count > 0)
                    { 
                        // Only the first id of the branch is used; later items are ignored.
                        existingId = ids[path, 0].Value;
                    }
                    // Three cases follow: no id and no org creates a personal object, no id with
                    // an org creates one under org.Id, and any non-empty id updates that id
                    // without a create call, whatever the organization.
                    FurnitureObject newObject = null;
                    
                    // Create new object
                    if (org == null && (existingId == null || existingId == "")){
                        LogHelper.Debug("Creating personal object " + objName);
                        Task<FurnitureObject> createTask = SyncHelper.CreateFurnitureObject(objName, RhinoHelper.PluginConfig);
                        createTask.Wait();
                        ReportProgress(Id, (double)curr / pathCount);
                        newObject = createTask.Result;
                    }
                    else if (existingId == null || existingId == "")
                    {
                        LogHelper.Debug("Creating org object " + objName + " on org " + org.Name);
                        Task<FurnitureObject> createTask = SyncHelper.CreateFurnitureObject(org.Id, objName, RhinoHelper.PluginConfig);
                        createTask.Wait();
                        ReportProgress(Id, (double)curr / pathCount);
                        newObject = createTask.Result;
                    }
                    // Update existing object
                    else
                    {
                        // The update object starts from just the name and id; every other field
                        // comes from CreateDataForObject.
                        newObject = new FurnitureObject(objName, existingId);
                    }
                    // Update newObject data with incoming data
                    newObject = CreateDataForObject(newObject, path);

                    // Apply changes
                    Task<string> updateTask = SyncHelper.UploadFurnitureObject(newObject, RhinoHelper.PluginConfig);
                    updateTask.Wait();
                    comp.RegisterActionId(updateTask.Result);

                    // curr advances only after a successful upload, keeping the progress fraction
                    // aligned with completed paths.
                    curr++;
                }
            }
            catch(Exception e)
            {
                // A failure on any path stops the loop, so later paths are not uploaded while
                // earlier uploads stay registered.
                Logging.CaptureException(e);
                comp.AddError($"Error uploading data {e.Message}");
            }
            finally
            {  
                // Runs on success and on error alike.
                Done("UploadObject:All done");
            }

        }

        /// <summary>
        /// Always overwrites Shape2d and Tags, but sets Bounds and AccessibilityBounds only when at
        /// least one polyline is found, otherwise leaving what the object already held.
        /// </summary>
        private FurnitureObject CreateDataForObject(FurnitureObject newObject, GH_Path path)
        {
            // A missing shape branch yields an empty Shape2d list rather than null.
            IList shapeBranch = shape2ds.get_Branch(path) ?? new List<object>();
            List<Api.Geometry.GeometryBase> shapeGeometry = new List<Api.Geometry.GeometryBase>();
            foreach (object o in shapeBranch)
            {
                IGH_GeometricGoo geomGoo = o as IGH_GeometricGoo;
                if (geomGoo is null)
                {
                    continue;
                }
                // One goo item can convert to several Finch geometries, all of which are kept.
                shapeGeometry.AddRange(GrasshopperHelper.ToFinchGeometries(geomGoo));
            }
            newObject.Shape2d = shapeGeometry;

            List<Api.Geometry.Polyline> innerBoundsList = new List<Api.Geometry.Polyline>();
            IList innerBoundsBranch = innerBounds.get_Branch(path);
            if(innerBoundsBranch != null) { 
                foreach (object o in innerBoundsBranch)
                {
                    if (o is null)
                    {
                        continue;
                    }
                    List<Api.Geometry.GeometryBase> bounds = GrasshopperHelper.ToFinchGeometries(o as IGH_GeometricGoo);
                    foreach (Api.Geometry.GeometryBase geom in bounds)
                    {
                        // Only polylines from the conversion become inner bounds; other geometry
                        // types are dropped.
                        if (geom is Api.Geometry.Polyline) innerBoundsList.Add(geom as Api.Geometry.Polyline);
                    }

                }
                if (innerBoundsList.Count > 0)
                {
                    newObject.Bounds = new Api.Geometry.Polygon
                    {
                        Polylines = innerBoundsList.ToArray()
                    };
                }
            }

            List<Api.Geometry.Polyline> outerBoundsList = new List<Api.Geometry.Polyline>();
            IList outerBoundsBranch = outerBounds.get_Branch(path);
            if (outerBoundsBranch != null)
            {
                foreach (object o in outerBoundsBranch)
                {
                    if (o is null)
                    {
                        continue;
                    }
                    List<Api.Geometry.GeometryBase> bounds = GrasshopperHelper.ToFinchGeometries(o as IGH_GeometricGoo);
                    foreach (Api.Geometry.GeometryBase geom in bounds)
                    {
                        // Outer bounds feed AccessibilityBounds, with the same polyline-only
                        // filter as the inner bounds.
                        if (geom is Api.Geometry.Polyline) outerBoundsList.Add(geom as Api.Geometry.Polyline);
                    }

                }
                if (outerBoundsList.Count > 0)
                {
                    newObject.AccessibilityBounds = new Api.Geometry.Polygon
                    {
                        Polylines = outerBoundsList.ToArray()
                    };
                }
            }

            List<string> tagList = new List<string>();
            // Tags are reset first, so a missing or empty tag branch sends an empty list.
            newObject.Tags = new List<string>();
            IList tagsBranch = tags.get_Branch(path);
            if (tagsBranch != null && tagsBranch.Count > 0)
            {
                foreach (GH_String tagFromGrasshopper in tagsBranch)
                {
                    // Empty strings are skipped; for tags "a", "" and "b" the list becomes ["a",
                    // "b"].
                    if (tagFromGrasshopper.Value != "") tagList.Add(tagFromGrasshopper.Value);
                }
                newObject.Tags = tagList;
            }


            return newObject;
        }


        /// <summary>
        /// The copy shares the parent but none of the input fields; GetData fills them again.
        /// </summary>
        public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
        {
            return new ObjectLibraryUploadWorker(Parent);
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            
            ObjectLibraryUploadComponent comp = Parent as ObjectLibraryUploadComponent;
            // Inputs are located by parameter name, so renaming or reordering the component's
            // inputs keeps these lookups valid as long as the name fields match.
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.shape2dName), out shape2ds);
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.innerBoundsName), out innerBounds);
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.outerBoundsName), out outerBounds);
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.nameName), out names);
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.idName), out ids);
            DA.GetDataTree(comp.Params.IndexOfInputParam(comp.tagsName), out tags);

            // The organization is read by parameter name as a single item.
            DA.GetData<GH_String>(comp.organizationName, ref organization);

            // The base reads its own inputs after this worker's trees are loaded.
            base.GetData(DA, Params);
        }

        /// <summary>
        /// Results reach the component through RegisterActionId and AddError in DoWork, so this
        /// method assigns no outputs.
        /// </summary>
        public override void SetData(IGH_DataAccess DA)
        {
     
        }
    }
}
