/*
 * Builds a tree of named geometry groups from the Geometry, Layer and Color inputs and uploads it
 * to every connected variant. GetData captures the input trees. DoWork then rebuilds the group for
 * each data package, merges in groups already stored on that variant, and uploads the result, all
 * while holding the document lock. Layer strings such as "A/B" become nested groups under a root
 * named "custom geometry". Three top-level groups (centerline, stairwell_attractor_point,
 * grid_lines) are always taken from the variant's stored data instead of from the new input.
 */
using Finch;
using Finch.Api;
using Finch.Api.Geometry;
using Finch.GrasshopperComponents.CustomGeometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;

namespace Finch.GrasshopperComponents
{
    public class CustomGeometryUploadComponent : GrasshopperAsyncComponent.FinchSendAsyncComponent
    {
        /// <summary>
        /// These names are both the registered parameter names and the keys the worker passes to
        /// IndexOfInputParam, so each input is found by name and not by its position.
        /// </summary>
        public static readonly string geometryName = "Geometry";
        public static readonly string variantName = FinchDataPackageReciever.finchDataName;
        public static readonly string sendName = "Send";
        public static readonly string layerName = "Layer";
        public static readonly string colorName = "Color";
        
        public override string SendName => sendName;
        /// <summary>
        /// This matching rule is what BuildGeometryGroup does: it walks the Layer items and reads
        /// Geometry and Color at the same flat index.
        /// </summary>
        protected override string ComponentHelp => "<b>Matching</b><br/>"
            + "This component ignores branch structure. Geometry, Layer and Color are read as three "
            + "flat streams and paired by running index: item i of each describes the same object. "
            + "What matters is that the three have the same <i>order and length</i>, not the same "
            + "branch paths, so Flatten them together rather than trying to match trees.<br/><br/>"
            + "<b>What it stores</b><br/>"
            + "The geometry is stored on the variant as-is. Finch generates nothing from it and "
            + "regenerating the variant will not change it. Read it back with the Custom Geometry "
            + "component; in Rhino it lives under the Finch::CustomGeometry layer.<br/><br/>"
            + "An upload replaces what was stored before, and unlike most of the upload components "
            + "this one really does clear the variant when handed an empty input.";

        public CustomGeometryUploadComponent() : base("Custom Geometry Upload", "Custom Geometry Up",
            "Stores free geometry on a variant with a layer name and colour", "Finch", FinchCategories.Geometry.ToString())
        {
            // BaseWorker is the instance the async base class works with; its Duplicate returns a
            // new worker bound to this same component.
            BaseWorker = new CustomGeometryUploadWorker(this);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.custom_geometry_upload.png");
            }
        }

        public override Guid ComponentGuid => new Guid("3cb644bf-098d-408a-8a53-4090491946c3");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // All four data inputs use list access, but GetData reads each of them as a whole
            // tree.
            pManager.AddGeometryParameter(geometryName, "G", "Geometry to store on the variant. Paired with Layer and Color by flat index, not by branch path", GH_ParamAccess.list);
            pManager.AddTextParameter(layerName, "L", "Layer name to store each object under, one per object in the same order as Geometry", GH_ParamAccess.list);
            pManager.AddColourParameter(colorName, "C", "Display colour, one per object in the same order as Geometry", GH_ParamAccess.list);
            pManager.AddGenericParameter(variantName, "FD", "Finch Datapackage containing Variant information", GH_ParamAccess.list);
            pManager.AddBooleanParameter(sendName, "S", "Set to true to upload the data", GH_ParamAccess.item);
            // Send is optional, so the component can sit unwired; the worker uploads nothing
            // unless sendData ends up set.
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }
        /// <summary>
        /// No outputs are registered; each upload is reported only through the action ids
        /// registered on the component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {

        }

        internal class CustomGeometryUploadWorker : GrasshopperAsyncComponent.FinchSendAsyncWorker
        {
            /// <summary>
            /// ReplaceHiddenLayers fetches the stored group from here. In this class it has the
            /// same value as VariantDataInputPath, where uploads are written, so the merge reads
            /// back what the previous upload stored.
            /// </summary>
            private static readonly string customGeometryPath = "inputs/context";
            /// <summary>
            /// These are the names of the top-level groups that ReplaceHiddenLayers copies from the
            /// stored data into each new upload.
            /// </summary>
            private static readonly string centerLine = "centerline";
            private static readonly string stairwellAttractorPoint = "stairwell_attractor_point";
            private static readonly string gridLines = "grid_lines";

            private static readonly string[] dataPaths = { customGeometryPath };

            /// <summary>
            /// GetData fills these fields and DoWork reads them later on the same worker instance.
            /// </summary>
            protected GH_Structure<IGH_GeometricGoo> geometry;
            protected GH_Structure<IGH_Goo> finchDataPackages;
            private GH_Structure<GH_String> layerStructure;
            private GH_Structure<GH_Colour> colorStructure;

            public virtual string StartingLayer => "custom geometry";
            public virtual string VariantDataInputPath { get => "inputs/context"; }
            /// <summary>
            /// Every uploaded VariantData gets this Type and Version "1".
            /// </summary>
            public virtual string VariantDataType { get => "context"; }

            public CustomGeometryUploadWorker(GH_Component _parent) : base(_parent)
            {
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                CustomGeometryUploadComponent component = Parent as CustomGeometryUploadComponent;
                DA.GetDataTree(component.Params.IndexOfInputParam(CustomGeometryUploadComponent.geometryName), out geometry);    
                DA.GetDataTree(component.Params.IndexOfInputParam(CustomGeometryUploadComponent.variantName), out finchDataPackages);
                DA.GetDataTree(component.Params.IndexOfInputParam(CustomGeometryUploadComponent.layerName), out layerStructure);
                DA.GetDataTree(component.Params.IndexOfInputParam(CustomGeometryUploadComponent.colorName), out colorStructure);
                // The base class reads its own inputs after these four trees are captured.
                base.GetData(DA, Params);

            }

            public override GrasshopperAsyncComponent.WorkerInstance Duplicate()
            {
                return new CustomGeometryUploadWorker(Parent);
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                base.DoWork(ReportProgress, Done);
                // Nothing is uploaded unless base.DoWork has set sendData.
                if (!sendData)
                    return;

                CustomGeometryUploadComponent component = Parent as CustomGeometryUploadComponent;
                // Old action ids are cleared so that the component only tracks the uploads from
                // this run.
                component.ActionIdStatus.Clear();

                // More than one project is an error and stops the run before any upload. Zero or
                // one project continues.
                int numberOfProjects = GrasshopperHelper.CheckNumberOfProjects(finchDataPackages);
                if (numberOfProjects > 1)
                {
                    component.AddError($"To many projects ({numberOfProjects}) connected", GH_RuntimeMessageLevel.Error);
                    return;
                }

                // Each branch of the data-package input gets one VariantData object. It is reused
                // for every package in that branch, and its Value is replaced before each upload.
                List<GH_Path> paths = finchDataPackages.Paths.ToList();
                foreach (var p in paths)
                {
                    //Creates data package, one for each unique variant
                    VariantData variantData = new VariantData
                    {
                        Type = this.VariantDataType,
                        Version = "1"
                    };
                    
                    var dataPackages = finchDataPackages.get_Branch(p);
                    int i = 0;
                    // The cast in the foreach throws if a branch holds goo of any other type.
                    foreach (FinchDataPackageType dataPackageGoo in dataPackages)
                    {
                        var dataPackage = dataPackageGoo.Value;
                        GrasshopperHelper.Debug($"Uploading {i}/{dataPackages.Count}");

                        Task<string> task;
                        // Building, merging and uploading all happen under the document lock. Wait
                        // blocks this worker thread until the upload returns its action id.
                        lock (SyncHelper.DocumentLock)
                        {
                            // The group is rebuilt for every package because ReplaceHiddenLayers
                            // edits it in place and merges in that variant's own stored groups. If
                            // one group were shared, groups from one variant would be carried into
                            // the next.
                            variantData.Value = ReplaceHiddenLayers(dataPackage.Variant.Id, BuildGeometryGroup(geometry, layerStructure, colorStructure));

                            task = SyncHelper.UploadVariantData(dataPackage.Variant.Id, this.VariantDataInputPath, variantData, RhinoHelper.PluginConfig);
                            task.Wait();
                        }
                        // The string returned by the upload is registered as an action id on the
                        // component.
                        component.RegisterActionId(task.Result, 1);
                        GrasshopperHelper.Debug($"{task.Result} sent to backend");
                        i++;

                    }
                }
                Done("UploadCustomGeometryComponent:All done");
            }

            /// <summary>
            /// Fetches the manifest and then the data stored at customGeometryPath for this
            /// variant. The three named groups are pulled from the stored group and forced into the
            /// new one. Either call blocks until it finishes.
            /// </summary>
            private GeometryGroup ReplaceHiddenLayers(string id, GeometryGroup geometryGroup)
            {
                var task = SyncHelper.FetchManifestData(id, RhinoHelper.PluginConfig);
                task.Wait();
                List<VariantDataInfo> variantDataInfos = task.Result;

                var variantDataTask = SyncHelper.FetchInputVariantData(variantDataInfos, dataPaths, RhinoHelper.PluginConfig);
                variantDataTask.Wait();
                Dictionary<string, VariantData> variantData = variantDataTask.Result;
                // If nothing is stored at the path, or the stored value is not a GeometryGroup,
                // the new group is uploaded unchanged.
                if (!variantData.ContainsKey(customGeometryPath))
                    return geometryGroup;
                
                GeometryGroup oldGeometryGroup = variantData[customGeometryPath].Value as GeometryGroup;
                if (oldGeometryGroup == null)
                    return geometryGroup;

                var oldGeometryItems = oldGeometryGroup.items.ToList();
                List<GeometryBase> centerLineItems = new List<GeometryBase>();
                List<GeometryBase> stairwellAttractorPointItems = new List<GeometryBase>();
                List<GeometryBase> gridLinesItems = new List<GeometryBase>();
                // Only the top-level items of the stored group are examined. If a name appears
                // twice there, the later group's items win.
                foreach (var item in oldGeometryItems)
                {
                    var itemAsGroup = item as GeometryGroup;
                    if (itemAsGroup != null)
                    {
                        if (itemAsGroup.Name == centerLine)
                            centerLineItems = itemAsGroup.items.ToList();
                        if(itemAsGroup.Name == stairwellAttractorPoint)
                            stairwellAttractorPointItems = itemAsGroup.items.ToList();
                        if (itemAsGroup.Name == gridLines)
                            gridLinesItems = itemAsGroup.items.ToList();
                    }
                }

                bool addCenterline = false;
                bool addStairwellAttractor = false;
                bool addGridlines = false;
                //Copy old geometry into new geometry if it does not already exist
                foreach (var item in geometryGroup.items)
                {
                    var itemAsGroup = item as GeometryGroup;
                    if (itemAsGroup != null)
                    {
                        // A group in the new upload with one of these names has its items replaced
                        // by the stored ones, so anything drawn under it is discarded. For
                        // example, uploading 3 lines under grid_lines while 5 are stored produces
                        // the 5 stored lines.
                        if (itemAsGroup.Name == centerLine)
                        {
                            itemAsGroup.items = centerLineItems.ToArray();
                            addCenterline = true;
                        }
                        if (itemAsGroup.Name == stairwellAttractorPoint)
                        {
                            itemAsGroup.items = stairwellAttractorPointItems.ToArray();
                            addStairwellAttractor = true;
                        }
                        if (itemAsGroup.Name == gridLines)
                        {
                            itemAsGroup.items = gridLinesItems.ToArray();
                            addGridlines = true;
                        }
                    }
                }
                // Any of the three groups not already in the upload is appended, empty when
                // nothing was stored. Each of the three names therefore ends up at the top level
                // of the uploaded group.
                if (!addCenterline)
                {
                    AddNewGeometryGroup(geometryGroup, centerLine, centerLineItems);
                }

                if (!addStairwellAttractor)
                {
                    AddNewGeometryGroup(geometryGroup, stairwellAttractorPoint, stairwellAttractorPointItems);
                }

                if (!addGridlines)
                {
                    AddNewGeometryGroup(geometryGroup, gridLines, gridLinesItems);
                }
                return geometryGroup;
            }

            /// <summary>
            /// items is an array, so it is copied to a list, extended and written back. The same
            /// instance that was passed in is returned.
            /// </summary>
            private GeometryGroup AddNewGeometryGroup(GeometryGroup geometryGroup, string newGeometryGroupName, List<GeometryBase> newGeometryItems)
            {
                GeometryGroup newGeometryGroup = new GeometryGroup
                {
                    Name = newGeometryGroupName,
                    items = newGeometryItems.ToArray(),
                };
                var items = geometryGroup.items.ToList();
                items.Add(newGeometryGroup);
                geometryGroup.items = items.ToArray();
                return geometryGroup;
            }



            /// <summary>
            /// Builds the layer tree first and then walks the Layer items. For each one it reads
            /// the colour and the geometry at the same flat index and adds them to that layer's
            /// group. Geometry items beyond the number of Layer items are never read.
            /// </summary>
            private GeometryGroup BuildGeometryGroup(GH_Structure<IGH_GeometricGoo> geometry, GH_Structure<GH_String> layerStructure, GH_Structure<GH_Colour> colorStructure)
            {
                var geometryGroup = GeometryGroupsFromLayers(layerStructure);
                int index = 0;
                foreach (var layer in layerStructure.Cast<GH_String>())
                {
                    
                    var layerName = layer.Value;
                    var subgeometryGroup = GrasshopperHelper.FindGeometryGroup(layerName, geometryGroup);
                    var color = colorStructure.get_DataItem(index);
                    // When no colour comes back for this index, the group is set to white. When
                    // several items resolve to the same group, the colour of the last one is what
                    // remains.
                    if (color == null)
                        subgeometryGroup.Color = "#FFFFFF";
                    else
                        subgeometryGroup.Color = GeometryHelper.ToFinchColor(color.Value);

                    var geometryItem = geometry.get_DataItem(index);
                    if (geometryItem != null)
                    {
                        var finchGeometry = geometryItem.ToFinchGeometry();
                        // If the conversion returns null, nothing is added, but index still
                        // advances so later items stay paired with their layers.
                        if (finchGeometry != null)
                        {
                            var items = subgeometryGroup.items.ToList();
                            items.Add(finchGeometry);
                            subgeometryGroup.items = items.ToArray();
                        }
                    }
                    index++;
                }
                return geometryGroup;
            }

            /// <summary>
            /// Creates the nested groups for a "/"-separated layer path under geom and returns
            /// geom. For example, "A/B" under the root: no child named "A" exists, so "A" is
            /// created, "B" is created inside it by the recursive call on "B", and then "A" is
            /// attached to the root.
            /// </summary>
            private GeometryGroup AddToGeometryGroup(string layerName, GeometryGroup geom)
            {
                // The recursion ends here, because Skip(1) on the last segment joins to an empty
                // string.
                if (geom.Name == layerName || layerName == "")
                    return geom;
                string[] subLayerNames = layerName.Split('/');
                if (subLayerNames.Length == 0)
                    return geom;

                string subLayerName = subLayerNames[0];
                GeometryGroup subgeom = null;

                //The root layer is already created just check if that is the layer that we want
                if (geom.Name == subLayerName)
                { 
                    subgeom = geom;
                }

                //Sublayers we need to create
                foreach (var item in geom.items)
                {
                    var subgeometryGroup = item as GeometryGroup;
                    if (subgeometryGroup != null)
                    {
                        // This loop runs after the name check on geom itself, so a direct child
                        // with the same name takes precedence over geom.
                        if (subgeometryGroup.Name == subLayerName)
                            subgeom = subgeometryGroup;
                    }
                }

                if (subgeom == null)
                {
                    subgeom = new GeometryGroup {Name = subLayerName};
                    // The rest of the path is built inside the new subgroup before the subgroup is
                    // attached to geom.
                    subgeom = AddToGeometryGroup(string.Join("/",subLayerNames.Skip(1)), subgeom);
                    var items = geom.items.ToList();
                    items.Add(subgeom);
                    geom.items = items.ToArray();
                }
                else
                {
                    // The existing subgroup is changed in place, so the return value is not
                    // needed.
                    AddToGeometryGroup(string.Join("/",subLayerNames.Skip(1)), subgeom);
                }
                return geom;
            }

            /// <summary>
            /// A Layer entry equal to the root's name is skipped, so items on it go to the root
            /// itself rather than to a nested copy.
            /// </summary>
            private GeometryGroup GeometryGroupsFromLayers(GH_Structure<GH_String> layerStructure)
            {
                GeometryGroup geometryGroup = new GeometryGroup { Name = "custom geometry"};
                foreach (var layer in layerStructure.Cast<GH_String>())
                {
                    if (layer.Value == geometryGroup.Name)
                        continue;
                    AddToGeometryGroup(layer.Value, geometryGroup);   
                }
                return geometryGroup;
            }

            /// <summary>
            /// There are no outputs, so there is nothing to set.
            /// </summary>
            public override void SetData(IGH_DataAccess DA)
            {
            }
        }
    }
}
