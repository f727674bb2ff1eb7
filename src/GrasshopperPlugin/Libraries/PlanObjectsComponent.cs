using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GrasshopperPlugin.Libraries
{
  /// <summary>
  /// Splits a list of Plan Objects into per-instance geometry, bounds, name and plane. Name and
  /// Plane are flat lists; the rest are trees indexed by instance.
  /// </summary>
  public class PlanObjectsComponent : GH_Component
  {
    public override Guid ComponentGuid => new Guid("e8aa19d6-4cd6-4d7a-8f74-a886e1762b31");
    protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.object_library.png");
    protected override string HelpDescription => GrasshopperHelper.BuildHelp(
      Description,
      "Takes the Plan Objects output of Plan Template Geometry"
      + " and splits it into its parts. Name and Plane are flat lists with one item per instance; Geometry, Inner Bounds and Outer Bounds are trees with one branch per instance, because an object can be drawn with several curves."
      + "<br/><br/>The geometry comes back already transformed onto each placement, so it does not need orienting. The plane is given as well, with its origin at the object location, the X-axis along its direction and the Y-axis mirrored when the instance is flipped."
      + "<br/><br/>Inner bounds are the footprint of the object; outer bounds add the clearance the solver keeps free to use it.");

    private static readonly string planObjectsInName = "Plan Objects";
    private static readonly string geometryOutName = "Geometry";
    private static readonly string innerBoundsOutName = "Inner Bounds";
    private static readonly string outerBoundsOutName = "Outer Bounds";
    private static readonly string nameOutName = "Name";
    private static readonly string planeOutName = "Plane";

    public PlanObjectsComponent()
      : base("Plan Objects", "Plan Obj",
              "Decomposes Plan Objects into placed Shape2d geometry, inner/outer bounds, template name, and a Plane.",
              "Finch", FinchCategories.GeneratePlans.ToString())
    { }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
      pManager.AddGeometryParameter(planObjectsInName, "PO",
        "Plan Objects output from Plan Template Geometry.",
        GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      pManager.AddGeometryParameter(geometryOutName, "G",
        "Template Shape2d transformed to each instance's placement, grouped by object index.",
        GH_ParamAccess.tree);
      pManager.AddCurveParameter(innerBoundsOutName, "I",
        "Inner bounds polylines transformed to each instance, grouped by object index.",
        GH_ParamAccess.tree);
      pManager.AddCurveParameter(outerBoundsOutName, "O",
        "Outer (accessibility) bounds polylines transformed to each instance, grouped by object index.",
        GH_ParamAccess.tree);
      pManager.AddTextParameter(nameOutName, "N",
        "Template name for each instance.",
        GH_ParamAccess.list);
      pManager.AddPlaneParameter(planeOutName, "P",
        "Plan object plane (origin at location, X-axis along direction, Y-mirrored if flipped).",
        GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      var items = new List<IGH_Goo>();
      // Returns with all outputs empty when the input has no data.
      if (!DA.GetDataList(planObjectsInName, items)) return;

      var geomTree = new DataTree<GeometryBase>();
      var inTree = new DataTree<Curve>();
      var outTree = new DataTree<Curve>();
      var names = new List<string>();
      var planes = new List<Plane>();

      // This only counts accepted items. Skipped items leave no gap, so path index k lines up with
      // the k-th Name and Plane.
      int i = 0;
      // Only one warning is raised per solve, however many items have the wrong type.
      bool warned = false;
      foreach (var item in items)
      {
        // Null items are dropped silently and do not advance the index.
        if (item is null) continue;

        var goo = item as PlanObjectType;
        if (goo is null)
        {
          if (!warned)
          {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
              "Expected Plan Objects (from Plan Template Geometry) but got '" + item.TypeName + "'. Items skipped.");
            warned = true;
          }
          continue;
        }

        var value = goo.Value;
        // Null or invalid plan objects are skipped without a message.
        if (value == null || !value.IsValid())
          continue;

        // The iteration prefix keeps branches from different solve iterations apart, e.g. the
        // third accepted object in iteration 1 lands on {1;2}.
        var path = new GH_Path(DA.Iteration, i);

        // A branch is only created when something is added. An instance with no shapes or bounds
        // has no branch, so match trees to the lists by path index, not branch position.
        foreach (var g in PlanObjectType.GetPlanObjectShape2d(value))
          geomTree.Add(g, path);
        foreach (var c in PlanObjectType.GetPlanObjectInnerBounds(value))
          inTree.Add(c, path);
        foreach (var c in PlanObjectType.GetPlanObjectOuterBounds(value))
          outTree.Add(c, path);

        names.Add(value.Name);
        planes.Add(PlanObjectType.GetPlanObjectPlane(value));

        i++;
      }

      // SetDataTree takes an output index, so the names are resolved to indices here.
      DA.SetDataTree(Params.IndexOfOutputParam(geometryOutName), geomTree);
      DA.SetDataTree(Params.IndexOfOutputParam(innerBoundsOutName), inTree);
      DA.SetDataTree(Params.IndexOfOutputParam(outerBoundsOutName), outTree);
      DA.SetDataList(nameOutName, names);
      DA.SetDataList(planeOutName, planes);
    }
  }
}
