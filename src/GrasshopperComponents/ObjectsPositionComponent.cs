/*
 * Turns the plan object instances of a generated variant into two aligned Grasshopper trees, one
 * holding each instance's template id and one holding its placement plane. SolveForPackageAndPath
 * checks that the instance data is in the package and passes it with the incoming branch path to
 * VariantToDataTree. VariantToDataTree walks the instances once and files each one under a branch
 * built from its unit id. Both trees receive exactly one item per instance in the same branch, so
 * item i of Id always matches item i of Plane.
 */
using Finch.Api.Geometry;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finch.GrasshopperComponents
{
    public class ObjectsPositionComponent : FinchDataPackageReciever
    {
        public override Guid ComponentGuid => new Guid("3FD61569-A99F-4E67-B206-38B43FF4CB50");

        protected override string ComponentHelp => $"One entry per placed <i>instance</i>, branched by unit {unitStructureDescription}, so a unit with four identical chairs gives four items. Id and Plane line up item for item.<br/><br/>This gives position only. Look the Id up in Objects In Variant to get the geometry, then orient it onto the plane here. Match the two components on the Id value, not on the branch path: Objects In Variant numbers its branches per object, not per unit.<br/><br/>If the outputs are empty, generate the variant in Finch first.";
        public ObjectsPositionComponent()
          : base("Objects Position", "Objects Position", "Where each plan object instance sits in a variant, as a plane per instance", "Finch", FinchCategories.Geometry.ToString())
        {
        }

        protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.object position.png");

        /// <summary>
        /// The variant data paths this component declares it reads. SolveForPackageAndPath looks up
        /// both keys in the package.
        /// </summary>
        public override List<string> VariantData => new List<string>() { connectionPath, planobjectTemplatePath };

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter(idName, "Id", $"Object id; look it up in Objects In Variant to get the geometry {unitStructureDescription}", GH_ParamAccess.tree);
            pManager.AddGeometryParameter(planeName, "P", $"Placement plane of this instance, one per placed object {unitStructureDescription}", GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // Without instance data the method returns before setting any output, so both outputs
            // stay empty for this package.
            if (!finchDataPackage.VariantData.ContainsKey(connectionPath))
                return;

            var variantData = finchDataPackage.VariantData[connectionPath];
            var templateData = finchDataPackage.VariantData[planobjectTemplatePath].Value as List<FurnitureObject>;
            // Instances that share an Id collapse to a single entry; the first one in list order
            // is kept.
            var templateCache = templateData.GroupBy(planObject => planObject.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Both trees are built in one pass, so the two outputs are always set as a matched
            // pair.
            var trees = VariantToDataTree(variantData, path);
            DA.SetDataTree(Params.IndexOfOutputParam(idName), trees.Ids);
            DA.SetDataTree(Params.IndexOfOutputParam(planeName), trees.Planes);
        }

        private ObjectPositionDataTrees VariantToDataTree(Api.VariantData variantDataObjects, GH_Path path)
        {
            var trees = new ObjectPositionDataTrees();
            // Hard cast: the value stored under the instance path must be a List of
            // PlanObjectInstance, or this line throws.
            var values = (List<Api.PlanObjectInstance>)variantDataObjects.Value;

            foreach (var planObject in values)
            {
                // Id and Plane are added under the same computed path. That keeps the two outputs
                // branched identically by unit and aligned item for item.
                var newPath = GrasshopperHelper.GetPathFromId(planObject.UnitId, path.Indices);
                trees.Ids.Add(planObject.PlanObjectTemplateId, newPath);

                // A null Direction means no plane can be built; the else branch still adds an item
                // so alignment holds.
                if (planObject.Direction != null)
                {
                    var point = new Rhino.Geometry.Point3d(planObject.Location[0], planObject.Location[1], planObject.Location[2]);

                    var direction = new Rhino.Geometry.Vector3d(planObject.Direction[0], planObject.Direction[1], planObject.Direction[2]);
                    // The X-axis point is the location moved by the direction vector. For example,
                    // location (0,0,0) and direction (1,0,0) give pointOnX (1,0,0).
                    var translation = Rhino.Geometry.Transform.Translation(direction);

                    var pointOnX = point; pointOnX.Transform(translation);
                    // Rotation about the Z axis through the location point. By default it turns
                    // the moved point 90 degrees counterclockwise, so continuing the example,
                    // pointOnY becomes (0,1,0).
                    var rotation = Rhino.Geometry.Transform.Rotation(Math.PI / 2, point);
                    // A flipped instance turns the other way, so pointOnY becomes (0,-1,0) and the
                    // plane's normal points down instead of up.
                    if (planObject.IsFlipped)
                        rotation = Rhino.Geometry.Transform.Rotation(-Math.PI / 2, point);

                    var translateToY = Rhino.Geometry.Transform.Translation(direction);
                    var pointOnY = point; pointOnY.Transform(translateToY);
                    pointOnY.Transform(rotation);
                    // The plane has its origin at the location, its X axis toward pointOnX and its
                    // Y axis toward pointOnY.
                    var plane = new Rhino.Geometry.Plane(point, pointOnX, pointOnY);

                    trees.Planes.Add(new GH_Plane(plane), newPath);
                }
                else
                {
                    // A null placeholder keeps Plane the same length as Id in this branch, so
                    // later items still line up with their ids.
                    trees.Planes.Add(null, newPath);
                }
            }

            return trees;
        }

        /// <summary>
        /// Pairs the two output trees so VariantToDataTree can return them together.
        /// </summary>
        private class ObjectPositionDataTrees
        {
            public DataTree<object> Ids = new DataTree<object>();
            public DataTree<object> Planes = new DataTree<object>();
        }

        private static readonly string idName = "Id";
        private static readonly string planeName = "Plane";

        private static readonly string connectionPath = "outputs/plan_object_instances";

        private static readonly string planobjectTemplatePath = FinchComponent.planobjectTemplatePath;

    }
}
