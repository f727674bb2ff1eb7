/*
 * Splits a variant's built walls into four output trees: meshes and centerline polylines, each
 * grouped once by story and once by unit. SolveForPackageAndPath guards every level from the
 * package down to the wall list, and when a list is present it calls the two tree builders for
 * each scope. Each builder keeps only walls whose Scope equals the requested string. It files
 * those walls under a branch derived from the story or unit id together with the incoming path's
 * indices. A wall therefore appears only in the pair of trees that matches its own scope.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
namespace Finch.GrasshopperComponents
{
    public class WallsComponent : FinchDataPackageReciever
    {
        /// <summary>
        /// These display names double as lookup keys for the output indices in
        /// SolveForPackageAndPath.
        /// </summary>
        static readonly string wallsStoryMesh = "Story Wall Meshes";
        static readonly string wallsUnitsMesh = "Unit Wall Meshes";
        static readonly string wallsStoryPolyline = "Story Wall Polylines";
        static readonly string wallsUnitPolyline = "Unit Wall Polylines";
        static readonly string connectionWalls = "outputs/walls";

        protected override string ComponentHelp => "The same walls twice over, at two levels. The Unit outputs are branched " + unitStructureDescription + ", the Story outputs " + storyStructureDescription + ". Pick whichever level your downstream graph works at; they are not meant to be merged.<br/><br/>Mesh and Polyline are also the same walls twice: the mesh is the built wall with its thickness, the polyline is its centerline. For the wall lines Finch generates plans from, before they are built, use the Wall Guides component instead.<br/><br/>If the outputs are empty, generate the variant in Finch first.";

        public WallsComponent() : base("Walls", "Walls", "The built walls of a variant, as meshes and as polylines, by unit and by story", "Finch", FinchCategories.Geometry.ToString())
        {

        }
        public override Guid ComponentGuid
        {
            get { return new Guid("AEB6CB8A-AB91-4FD4-A546-FBBD3F5CC00D"); }
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.walls.png");

        public override List<string> VariantData { get => new List<string> { connectionWalls }; }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter(wallsUnitsMesh, "UM", "Built wall mesh, with thickness, branched by unit " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallsUnitPolyline, "UP", "Wall centerline polyline, branched by unit " + unitStructureDescription, GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallsStoryMesh, "SM", "Built wall mesh, with thickness, branched by story " + storyStructureDescription, GH_ParamAccess.tree);
            pManager.AddGeometryParameter(wallsStoryPolyline, "SP", "Wall centerline polyline, branched by story " + storyStructureDescription, GH_ParamAccess.tree);
        }

        internal override void SolveForPackageAndPath(IGH_DataAccess DA, FinchDataPackage finchDataPackage, GH_Path path)
        {
            // Each nested check leaves the outputs unset when it fails: on a null package, a null
            // map, a missing key, a null value, or a value that is not a wall list.
            if (finchDataPackage != null)
                if (finchDataPackage.VariantData != null)
                    if (finchDataPackage.VariantData.ContainsKey(connectionWalls))
                    {
                        var variantData = finchDataPackage.VariantData[connectionWalls];
                        if (variantData != null)
                            if (variantData.Value is List<Wall> walls)
                            {
                                // Only the strings story and unit are requested, so walls with any
                                // other Scope value reach no output.
                                var storyMeshWalls = GetMeshWallsForScope(walls, "story",path);
                                var unitMeshWalls = GetMeshWallsForScope(walls, "unit",path);
                                var storyPolygonWalls = GetPolygonWallsForScope(walls, "story",path);
                                var unitPolygonWalls = GetPolygonWallsForScope(walls, "unit",path);

                                // Outputs are set by name, so the order here need not follow the
                                // registration order.
                                DA.SetDataTree(Params.IndexOfOutputParam(wallsStoryMesh), storyMeshWalls);
                                DA.SetDataTree(Params.IndexOfOutputParam(wallsUnitsMesh), unitMeshWalls);
                                DA.SetDataTree(Params.IndexOfOutputParam(wallsUnitPolyline), unitPolygonWalls);
                                DA.SetDataTree(Params.IndexOfOutputParam(wallsStoryPolyline), storyPolygonWalls);

                            }
                    }
        }

        /// <summary>
        /// Builds the centerline tree; one wall's MultiPolygon can convert to several polylines,
        /// and all of them go on that wall's branch.
        /// </summary>
        DataTree<object> GetPolygonWallsForScope(List<Wall> walls, string scope, GH_Path path)
        {
            DataTree<object> geometryTree = new DataTree<object>();
            foreach (var wall in walls)
            {

                if (wall.Scope != scope)
                    continue;

                var polylinesObject = RhinoHelper.ConvertFinchGeometryToRhinoGeometry(wall.MultiPolygon);
                var idValue = wall.StoryId;
                // Story walls branch on StoryId and unit walls on UnitId, combined with the
                // incoming path's indices by GetPathFromId.
                if (scope == "unit") idValue = wall.UnitId;

                // A conversion result that is not a List<object> adds nothing for that wall.
                if (polylinesObject is List<object> polylines)
                    foreach (var polyline in polylines)
                    {
                        geometryTree.Add(polyline, GrasshopperHelper.GetPathFromId(idValue, path.Indices));
                    }
            }
            return geometryTree;
        }

        /// <summary>
        /// Builds the mesh tree with exactly one converted mesh per wall of the scope, so item
        /// counts per branch follow wall counts per story or unit.
        /// </summary>
        DataTree<object> GetMeshWallsForScope(List<Wall> walls, string scope, GH_Path path)
        {
            DataTree<object> geometryTree = new DataTree<object>();
            foreach (var wall in walls)
            {

                if (wall.Scope != scope)
                    continue;

                var idValue = wall.StoryId;
                if (scope == "unit") idValue = wall.UnitId;
                geometryTree.Add(GrasshopperHelper.ConvertFinchGeometryToRhinoGeometry(wall.Mesh), GrasshopperHelper.GetPathFromId(idValue,path.Indices));
            }
            return geometryTree;
        }
    }
}
