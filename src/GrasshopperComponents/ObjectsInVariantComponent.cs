/*
 * Lists each distinct object template placed in a variant, with its 2d symbol, inner and outer
 * bounds, name and id. Plan object instances and templates are read from the variant data, and
 * templates are deduplicated by id. Only templates referenced by at least one instance are kept,
 * and each gets its own numbered sub-branch. Five parallel trees are filled so that one branch
 * index describes the same object in every output.
 */
using Finch.GrasshopperPlugin;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;

namespace Finch.GrasshopperComponents
{
    public class ObjectsInVariantComponent : FinchDataPackageReciever
    {
        private static readonly string object2dName = "Object 2d";
        private static readonly string innerBoundsName = "Inner Bounds";
        private static readonly string outerBoundsName = "Outer Bounds";
        private static readonly string namesName = "Name";
        private static readonly string idsName = "Id";

        /// <summary>
        /// Instances give only which templates are in use. Geometry, bounds and names come from the
        /// templates at planobjectTemplatePath.
        /// </summary>
        private static readonly string connectionPath = "outputs/plan_object_instances";
        private static readonly string planobjectTemplatePath = FinchComponent.planobjectTemplatePath;

        public override Guid ComponentGuid => new Guid("6d4588d8-9f90-492b-9c1c-2688cc764641");

        protected override string ComponentHelp => "The <i>definitions</i> of the objects used in this variant, one branch per distinct object, numbered {X;0}, {X;1} and so on under the variant's {X}. These are <b>not</b> the hierarchy paths the rest of the plugin uses, and in particular they do not match Objects Position, which branches by unit. Join the two on the Id output rather than by branch path.<br/><br/>It does not tell you where the objects sit; Objects Position gives a placement plane per instance and the Id to look up here.<br/><br/>Inner and outer bounds are the clearance rectangles the plan generator keeps free around the object: inner is the object itself, outer includes the space needed to use it.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        public ObjectsInVariantComponent() : base("Objects In Variant", "Objects In Variant", "The 2d geometry and bounds of every plan object, furniture and fittings, placed in a variant",
            "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.objects in variant.png");
            }
        }
        
        public override List<string> VariantData => new List<string> {connectionPath, planobjectTemplatePath};

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGroupParameter(object2dName, "2d", "The 2d symbol geometry of the object, one branch per distinct object", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(innerBoundsName, "I", "Inner bounds: the footprint of the object itself", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(outerBoundsName, "O", "Outer bounds: footprint plus the clearance needed to use the object", GH_ParamAccess.tree);
            pManager.AddTextParameter(namesName, "N", "Name of the object as it appears in the object library", GH_ParamAccess.tree);
            pManager.AddTextParameter(idsName, "ID", "Object id. Join on this to pair with Objects Position; the branch paths of the two components do not match", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Holds the five parallel output trees that are filled together, one branch per object.
        /// </summary>
        private class ObjectDataTrees {
            public DataTree<object> Object2d = new DataTree<object>();
            public DataTree<object> InnerBounds = new DataTree<object>();
            public DataTree<object> OuterBounds = new DataTree<object>();
            public DataTree<object> Name = new DataTree<object>();
            public DataTree<object> Ids = new DataTree<object>();
        }
        
        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath))
                return;
            var values = finchDataPackage.VariantData[connectionPath];
            List<Finch.Api.PlanObjectInstance> planObjectInstances = values.Value as List<Finch.Api.PlanObjectInstance>;

            List<FurnitureObject> planObjectList = finchDataPackage.VariantData[planobjectTemplatePath].Value as List<FurnitureObject>;
            // When several templates share an Id, the first one in the list is kept.
            var planObjects = planObjectList.GroupBy(planObject => planObject.Id).ToDictionary(g => g.Key, g => g.First());
            var dataTree = VariantToDataTree(planObjects, planObjectInstances, path);
            
            DA.SetDataTree(Params.IndexOfOutputParam(object2dName), dataTree.Object2d);
            DA.SetDataTree(Params.IndexOfOutputParam(innerBoundsName), dataTree.InnerBounds);
            DA.SetDataTree(Params.IndexOfOutputParam(outerBoundsName), dataTree.OuterBounds);
            DA.SetDataTree(Params.IndexOfOutputParam(namesName), dataTree.Name);
            DA.SetDataTree(Params.IndexOfOutputParam(idsName), dataTree.Ids);
        }

        private ObjectDataTrees VariantToDataTree(Dictionary<string, FurnitureObject> planObjects, List<Finch.Api.PlanObjectInstance> planObjectInstances, GH_Path variantPath)
        {
            
            ObjectDataTrees dataTrees = new ObjectDataTrees();
            var branch = 0;
            // The set records which template ids at least one instance references. An id used by
            // ten instances still yields one branch.
            HashSet<string> templateInstances = new HashSet<string>();
            foreach (var planObject in planObjectInstances)
            {
                if (!templateInstances.Contains(planObject.PlanObjectTemplateId))
                    templateInstances.Add(planObject.PlanObjectTemplateId);
            }

            // Branches follow the order in which planObjects enumerates the templates, not the
            // order of instances. For example, instances of T2, T1, T2 give two branches, {X;0}
            // and {X;1}.
            foreach (var furnitureObject in planObjects.Values)
            {
                if (furnitureObject == null) continue;
                if (!templateInstances.Contains(furnitureObject.Id))
                    continue;

                var path = variantPath.AppendElement(branch);
                if (furnitureObject.Shape2d != null)
                {
                    
                    var geometries = FinchToRhinoGeometries(furnitureObject.Shape2d);
                    var geometryGroup = GrasshopperHelper.CreateGHGeometryGroup(geometries, 1.0);
                    dataTrees.Object2d.Add(geometryGroup, path);
                }
                else
                    dataTrees.Object2d.Add(null, path);

                // EnsurePath creates the branch even when there are no bounds, so branch indices
                // stay aligned across all five outputs.
                dataTrees.InnerBounds.EnsurePath(path);
                if (furnitureObject.Bounds != null)
                    dataTrees.InnerBounds.AddRange(FinchToRhinoGeometry(furnitureObject.Bounds), path);

                dataTrees.OuterBounds.EnsurePath(path);
                if (furnitureObject.AccessibilityBounds != null)
                    dataTrees.OuterBounds.AddRange(FinchToRhinoGeometry(furnitureObject.AccessibilityBounds), path);

                dataTrees.Name.Add(furnitureObject.Name, path);
                dataTrees.Ids.Add(furnitureObject.Id, path);
                
                // branch only advances for templates that were output, so the numbering has no
                // gaps.
                branch++;
            }
            return dataTrees;
        }

        private List<object> FinchToRhinoGeometries(List<Finch.Api.Geometry.GeometryBase> finchGeometry)
        {
            return RhinoHelper.ConvertFinchGeometryToRhinoGeometries(finchGeometry, true);
        }

        private List<object> FinchToRhinoGeometry(Finch.Api.Geometry.GeometryBase finchGeometry)
        {
            return RhinoHelper.ConvertFinchGeometryToRhinoGeometry(finchGeometry, false) as List<object>;
        }
        
    }
}
