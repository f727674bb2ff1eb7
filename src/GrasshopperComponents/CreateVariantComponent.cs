/*
 * Creates empty variants in a Finch project when a boolean trigger fires, and produces no outputs.
 * The component registers three inputs and hands the work to a nested worker. GetData reads the
 * names and the project on the solution thread, falling back to the Finch panel's selected
 * project. DoWork then resolves that project by name or id, asks for confirmation for large
 * batches, and creates each variant in turn through SyncHelper. Problems are reported as runtime
 * messages on the parent, and Done is reached on each return path: directly when nothing is sent,
 * otherwise through the finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Threading.Tasks;
using GrasshopperAsyncComponent;
using Grasshopper.Kernel;
using Finch.GrasshopperPlugin;
using Rhino;
using Eto.Forms;
using Finch.Api;

namespace Finch.GrasshopperComponents
{
    public class CreateVariantComponent : FinchSendAsyncComponent
    {
        /// <summary>
        /// These names both register the inputs and look up their indices in the worker, so
        /// renaming one changes the input and every lookup together.
        /// </summary>
        public static readonly string variantNamesInputName = "Variant Names";
        public static readonly string projectInputName = "Project";
        public static readonly string sendName = "Create";

        public override string SendName => sendName;
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(Description,
            @"Creates empty variants in a project. It takes no Finch Data input, because there is nothing to read from yet, and produces no output: refresh the Finch component afterwards to pick the new variants up." +
            @"<br/><br/>Leave Project blank to use whichever project is selected in the Finch Rhino panel. Variant Names takes a list, one new variant per name." +
            @"<br/><br/>Create (C) is a trigger, not a setting. Flip it to true to create the variants once; leaving it true does not keep creating them, but re-triggering it will create duplicates.");


        public CreateVariantComponent() : base("Create Variant", "Create Var.",
            "Creates new variants in a Finch project",
            "Finch", FinchCategories.Data.ToString()) 
        {
            // The worker gets this component as Parent and casts it back to CreateVariantComponent
            // in GetData.
            BaseWorker = new CreateVariantWorker(this);
        }

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.create_variants.png");

        public override Guid ComponentGuid => new Guid("46f2180f-0041-4a8d-afb4-cbc04fb585c3");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are found by name through IndexOfInputParam, not by position, so the
            // registration order does not matter to the worker.
            pManager.AddTextParameter(projectInputName, "P", "Name or Id of the Project (if left blank uses the selected project from the Finch Rhino Plugin)", GH_ParamAccess.item);
            pManager.AddTextParameter(variantNamesInputName, "VN", "One name per variant to create", GH_ParamAccess.list);
            pManager.AddBooleanParameter(sendName, "C", "Set to true to create the variants once. A trigger, not a setting", GH_ParamAccess.item);

            // Project is optional, so leaving it blank falls back to the panel's selected project.
            // The trigger is optional too.
            Params.Input[Params.IndexOfInputParam(projectInputName)].Optional = true;
            // Variant Names is left required; only Project and the trigger are marked optional.
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }

        /// <summary>
        /// No outputs are registered, which is why the worker's SetData is empty.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }
    
        internal class CreateVariantWorker : FinchSendAsyncWorker
        {
            /// <summary>
            /// Both fields are filled by GetData and read by DoWork; a worker from Duplicate starts
            /// with them unset.
            /// </summary>
            private List<string> variantNames;
            private string selectedProject;

            public CreateVariantWorker(GH_Component parent) : base(parent)
            {
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                CreateVariantComponent component = Parent as CreateVariantComponent;

                variantNames = new List<string>();
                // The list is created fresh each run, so when nothing is connected it stays empty
                // and DoWork reports "No variant names provided".
                DA.GetDataList(component.Params.IndexOfInputParam(CreateVariantComponent.variantNamesInputName), variantNames);

                // The field is reset before reading so a missing input leaves null, not the
                // previous run's value. Only null triggers the panel fallback; an empty string
                // passes through and is rejected later by the IsNullOrEmpty check.
                selectedProject = null;
                DA.GetData(component.Params.IndexOfInputParam(CreateVariantComponent.projectInputName), ref selectedProject);

                //If no project is specified, use the one selected in the Finch Rhino panel
                if (selectedProject == null)
                    selectedProject = FinchPanelState.Current?.Project?.Id;

                base.GetData(DA, Params);
            }

            public override WorkerInstance Duplicate()
            {
                // The copy carries no names or project; GetData has to run on it before DoWork.
                return new CreateVariantWorker(Parent);
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                base.DoWork(ReportProgress, Done);

                // When the base class has not set sendData, the worker finishes at once without
                // touching the API.
                if(!sendData)
                {
                    Done("CreateVariant: nothing to send");
                    return;
                }

                // The parent is used only for AddError. Every early return inside the try still
                // calls Done through the finally block.
                var parent = Parent as FinchSendAsyncComponent;
                try
                {
                    if(variantNames == null || variantNames.Count == 0)
                    {
                        parent.AddError("No variant names provided", GH_RuntimeMessageLevel.Error);
                        return;
                    }

                    if (string.IsNullOrEmpty(selectedProject))
                    {
                        parent.AddError("No project specified and no project selected in Finch panel", GH_RuntimeMessageLevel.Error);
                        return;
                    }

                    // The project list cached on FinchComponent is used when it is non-null.
                    // Otherwise projects are fetched synchronously by blocking on Task.Run, using
                    // the panel's organization id, which may itself be null.
                    var projects = FinchComponent.allProjects
                        ?? System.Threading.Tasks.Task.Run(() => Finch.Api.SyncHelper.FetchProjects(FinchPanelState.Current?.OrganizationId, RhinoHelper.PluginConfig)).GetAwaiter().GetResult();

                    if (projects == null)
                    {
                        parent.AddError("Failed to load projects, make sure you are logged into the Finch Rhino plugin", GH_RuntimeMessageLevel.Error);
                        return;
                    }

                    // Accepts a project's name or its id. Two projects can carry the same name.
                    var matches = GrasshopperHelper.FindProjects(selectedProject, projects);
                    // FindProjects can match several projects by name. For example, two projects
                    // both named "Tower" give two matches, so the error lists both ids and nothing
                    // is created.
                    if (matches.Count > 1)
                    {
                        var matchingIds = string.Join(" ", matches.Select(p => p.Id));
                        parent.AddError($"More than one project with the same name '{selectedProject}'. Use one of the GUIDs to disambiguate: {matchingIds}", GH_RuntimeMessageLevel.Error);
                        return;
                    }
                    if (matches.Count == 0)
                    {
                        parent.AddError($"No project found with the name or id {selectedProject}", GH_RuntimeMessageLevel.Error);
                        return;
                    }
                    string projectId = matches[0].Id;

                    // Only more than ten names prompts the user. Exactly ten go ahead without
                    // asking, and any answer other than Yes stops before any variant is created.
                    if (variantNames.Count > 10)
                    {
                        DialogResult result = UIThreadHelper.ShowDialog($"You are about to create {variantNames.Count} variants. Are you sure?", "Create Variants", MessageBoxButtons.YesNo, MessageBoxType.Question);
                        if (result != DialogResult.Yes)
                        {
                            return; // Done() is in the finally, so the component reports itself as finished rather than silently stopping
                        }
                    }

                    // Variants are created one at a time, and progress is reported before each
                    // call. With four names the reported values are 0, 0.25, 0.5 and 0.75; the
                    // loop never reports 1.0.
                    for (int i = 0; i < variantNames.Count; i++)
                    {
                        string name = variantNames[i];
                        ReportProgress(Id, (double)i / variantNames.Count);
                        // The loop copies the name into a local first, so the lambda captures this
                        // iteration's value.
                        var result = Task.Run(() => SyncHelper.CreateVariant(projectId, name, RhinoHelper.PluginConfig)).GetAwaiter().GetResult();
                        // A failed creation is only a warning and the loop carries on; variants
                        // already created are kept.
                        if (result == null)
                            parent.AddError($"Failed to create variant '{name}'", GH_RuntimeMessageLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and shown as an error; variants created before it
                    // was thrown remain in the project.
                    Logging.CaptureException(ex);
                    parent.AddError($"Error creating variants: {ex.Message}", GH_RuntimeMessageLevel.Error);
                }
                finally
                {
                    Done("CreateVariant: All done");
                }
            }

            //Not actually using outputs right now, so I think we can ignore this
            public override void SetData(IGH_DataAccess DA)
            {
            }
        }
    }
}
