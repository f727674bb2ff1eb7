/*
 * Splits one generate-plan result JSON string into text outputs: the source library, name, tags,
 * region, program names and measurement system. SolveInstance reads the single text input. If the
 * very same string instance arrives again, it reuses the last parsed GeneratePlanResult; otherwise
 * it deserializes the string and replaces that one-entry cache. A parse failure, a null result or
 * a missing plan template stops the solve with an error message and sets no outputs.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace GrasshopperPlugin.Libraries
{
  public class PlanDataComponent : GH_Component
  {
    /// <summary>
    /// One-entry cache pairing the last input string with its parsed result, held per component
    /// instance. The pair is replaced only after deserialization completes without throwing, so a
    /// failed parse keeps the previous pair.
    /// </summary>
    private string cachedJson;
    private GeneratePlanResult cachedResult;

    public override Guid ComponentGuid => new Guid("8F27C96D-959F-4385-A8FE-9E69ADEF6AC6");
    protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library.png");
    protected override string HelpDescription => GrasshopperHelper.BuildHelp(
      Description,
      "<b>The generate-plan pipeline</b><br/>Generate Plan submits a job and returns one JSON envelope per result, as a flat list. Every other component in this category takes a <i>single</i> one of those envelopes and decomposes it, so put a List Item between Generate Plan and this component, or graft so each result is solved on its own branch."
      + "<br/><br/>Plan Data gives the metadata, Plan Score the scores, Plan Template Geometry the Rhino geometry. Plan Template Geometry then feeds Doors and Plan Objects."
      + "<br/><br/>Nothing here reads or writes a variant: there is no Finch Data input and no upload. Results are merged from the Finch public library, your own library and the organization selected in the Finch panel, and each carries a library field saying which it came from. An organisation must be selected in the Finch panel for Generate Plan to run at all.");

    /// <summary>
    /// These parameter names are also the keys that GetData and SetData look up, so registration
    /// and lookups stay tied through these fields.
    /// </summary>
    private static readonly string planTemplateInName = "Plan Templates";
    private static readonly string libraryOutName = "Library";
    private static readonly string nameOutName = "Name";
    private static readonly string tagsOutName = "Tags";
    private static readonly string regionOutName = "Region";
    private static readonly string programOutName = "Program";
    private static readonly string measureSystemOutName = "Measure System";

    public PlanDataComponent()
      : base("Plan Data", "Plan Data",
              "Extracts metadata (name, tags, region, programs, measurement system) from a generate-plan result JSON.",
              "Finch", FinchCategories.GeneratePlans.ToString())
    { }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
      => pManager.AddTextParameter(planTemplateInName, "PT",
        "Generate-plan result JSON (one element from the 'Plan Templates' output of 'Generate Plan').",
          GH_ParamAccess.item);

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      pManager.AddTextParameter(libraryOutName, "L",
        "Library this plan template was fetched from: 'public' (Finch public library), 'user' (your library), or 'org' (selected organization library).",
        GH_ParamAccess.item);
      pManager.AddTextParameter(nameOutName, "N", "Plan template name.", GH_ParamAccess.item);
      pManager.AddTextParameter(tagsOutName, "T", "Plan tags.", GH_ParamAccess.list);
      pManager.AddTextParameter(regionOutName, "R", "Region (continent) of the plan template.", GH_ParamAccess.item);
      pManager.AddTextParameter(programOutName, "Pr", "Program display names (or ids when display name missing).", GH_ParamAccess.list);
      pManager.AddTextParameter(measureSystemOutName, "MS", "Measurement system ('metric' or 'imperial').", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      string json = null;
      // Missing or whitespace-only input returns silently, with no runtime message and no outputs
      // set.
      if (!DA.GetData(planTemplateInName, ref json) || string.IsNullOrWhiteSpace(json)) return;

      GeneratePlanResult result;
      // ReferenceEquals tests identity, not content, so an equal but newly built string is parsed
      // again. On the first solve cachedJson is null while json is not, so this branch is skipped.
      if (ReferenceEquals(cachedJson, json))
      {
        result = cachedResult;
      }
      else
      {
        try
        {
          result = JsonConvert.DeserializeObject<GeneratePlanResult>(json,
            new GeometryBaseConverter());
        }
        catch (Exception ex)
        {
          Logging.CaptureException(ex);
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to parse generate-plan result JSON: " + ex.Message);
          return;
        }

        // A null deserialization result is cached too, so when the same string instance comes back
        // it goes straight to the null check below without being parsed again.
        cachedJson = json;
        cachedResult = result;
      }

      if (result is null)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Generate-plan result JSON deserialized to null.");
        return;
      }

      var plan = result.PlanTemplate;
      if (plan is null)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Generate-plan result has no plan template.");
        return;
      }

      var programs = new System.Collections.Generic.List<string>();
      // A null Programs collection gives an empty list and null entries are skipped. An empty or
      // null display name falls back to the id, so DisplayName "" with Id "p1" outputs "p1".
      foreach (var p in plan.Programs ?? Enumerable.Empty<Program>())
      {
        if (p is null) continue;
        programs.Add(string.IsNullOrEmpty(p.DisplayName) ? p.Id : p.DisplayName);
      }

      DA.SetData(nameOutName, plan.Name);
      // The cast gives the null-coalescing expression a single type, so null tags become an empty
      // list.
      DA.SetDataList(tagsOutName, (IEnumerable<string>)plan.Tags ?? Array.Empty<string>());
      DA.SetData(regionOutName, plan.Continent);
      DA.SetData(libraryOutName, result.Library);
      DA.SetDataList(programOutName, programs);
      DA.SetData(measureSystemOutName, plan.MeasurementSystem);
    }
  }
}
