/*
 * Splits one generate-plan result JSON string into four numeric scores: combined, adaptivity,
 * daylight and compliance. SolveInstance keeps a one-entry cache keyed on the reference identity
 * of the input string, and deserializes only when a different string instance arrives. A parse
 * failure or null result stops the solve with an error. Otherwise each score is read through
 * null-conditional access and defaults to 0.0.
 */
using Finch.Api;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using System;

namespace GrasshopperPlugin.Libraries
{
  public class PlanScoreComponent : GH_Component
  {
    /// <summary>
    /// Last input string and its parsed result, replaced together only after deserialization
    /// completes without throwing. A thrown exception leaves the previous pair in place.
    /// </summary>
    private string cachedJson;
    private GeneratePlanResult cachedResult;

    /// <summary>
    /// Grasshopper identifies the component type by this GUID in saved definitions, so it has to
    /// stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new Guid("5BB21B40-C043-4FC5-8409-2E1873C7BC4D");
    protected override System.Drawing.Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library.png");
    protected override string HelpDescription => GrasshopperHelper.BuildHelp(
      Description,
      "<b>The generate-plan pipeline</b><br/>Generate Plan submits a job and returns one JSON envelope per result, as a flat list. Every other component in this category takes a <i>single</i> one of those envelopes and decomposes it, so put a List Item between Generate Plan and this component, or graft so each result is solved on its own branch."
      + "<br/><br/>Plan Data gives the metadata, Plan Score the scores, Plan Template Geometry the Rhino geometry. Plan Template Geometry then feeds Doors and Plan Objects."
      + "<br/><br/>Nothing here reads or writes a variant: there is no Finch Data input and no upload. Results are merged from the Finch public library, your own library and the organization selected in the Finch panel, and each carries a library field saying which it came from. An organisation must be selected in the Finch panel for Generate Plan to run at all.");

    private static readonly string planTemplateInName = "Plan Templates";
    private static readonly string scoreOutName = "Score";
    private static readonly string scoreAdaptivityOutName = "Score - Adaptivity";
    private static readonly string scoreDaylightOutName = "Score - Daylight";
    private static readonly string scoreComplianceOutName = "Score - Compliance";

    public PlanScoreComponent()
      : base("Plan Score", "Plan Score",
              "Extracts the combined score and per-dimension scores from a generate-plan result JSON.",
              "Finch", FinchCategories.GeneratePlans.ToString())
    { }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
      => pManager.AddTextParameter(planTemplateInName, "PT",
        "Generate-plan result JSON (one element from the 'Plan Templates' output of 'Generate Plan').",
          GH_ParamAccess.item);

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
      pManager.AddNumberParameter(scoreOutName, "S", "Combined score for this result.", GH_ParamAccess.item);
      pManager.AddNumberParameter(scoreAdaptivityOutName, "SA", "Adaptivity score for this result.", GH_ParamAccess.item);
      pManager.AddNumberParameter(scoreDaylightOutName, "SD", "Daylight efficiency score for this result.", GH_ParamAccess.item);
      pManager.AddNumberParameter(scoreComplianceOutName, "SC", "Compliance score (mapped to space efficiency) for this result.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      string json = null;
      // Missing or whitespace-only input ends the solve with no message and no outputs set.
      if (!DA.GetData(planTemplateInName, ref json) || string.IsNullOrWhiteSpace(json)) return;

      GeneratePlanResult result;
      // Identity comparison: the same string object from upstream reuses cachedResult, while an
      // equal string built anew is parsed again.
      if (ReferenceEquals(cachedJson, json))
      {
        result = cachedResult;
      }
      else
      {
        try
        {
          // GeometryBaseConverter is passed to the deserializer for the whole envelope, even
          // though only the scores are read here.
          result = JsonConvert.DeserializeObject<GeneratePlanResult>(json,
            new GeometryBaseConverter());
        }
        catch (Exception ex)
        {
          Logging.CaptureException(ex);
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to parse generate-plan result JSON: " + ex.Message);
          return;
        }

        cachedJson = json;
        cachedResult = result;
      }

      if (result is null)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Generate-plan result JSON deserialized to null.");
        return;
      }

      // A missing level (Scores, the dimension or its PlanScore) yields 0.0, so an absent score
      // and a real zero look the same downstream.
      DA.SetData(scoreOutName, result.Scores?.CombinedScore?.PlanScore ?? 0.0);
      DA.SetData(scoreAdaptivityOutName, result.Scores?.AdaptivityScore?.PlanScore ?? 0.0);
      DA.SetData(scoreDaylightOutName, result.Scores?.DaylightEfficiency?.PlanScore ?? 0.0);
      // The compliance output is read from SpaceEfficiency, as its output description states.
      DA.SetData(scoreComplianceOutName, result.Scores?.SpaceEfficiency?.PlanScore ?? 0.0);
    }
  }
}
