/*
 * Uploads unit-to-program assignments for each variant given as Finch Data. The component declares
 * the inputs and hands the work to a nested async worker. GetData copies the three input trees and
 * the Send flag into fields, and DoWork acts only when Send is true. For each Finch Data branch,
 * DoWork reads Unit Id and Program at the same path and keeps the ids prefixed with that variant's
 * id. It maps program display names to ids without regard to case, groups unit ids by program, and
 * sends one AssignProgram request per program, registering each returned action id on the parent.
 */
using System;
using System.Drawing;
using System.Linq;
using Finch;
using Finch.Api;
using Finch.GrasshopperComponents;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperAsyncComponent;
using Action = System.Action;
using System.Collections.Generic;

namespace GrasshopperPlugin.Hierarchy
{
    public class UnitProgramAssignComponent : GH_AsyncComponent
    {
        public override Guid ComponentGuid => new Guid("088C2235-6F62-471B-993A-D255221C2FC1");

        protected override Bitmap Icon =>
            GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.unit_program_assign.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(new[] { Description, @"<b>Matching</b><br/>" +
                                                                               @"Strict. Unit Id and Program are both read at the branch path of the Finch Data branch being processed, with no single-branch fallback, so keep them on the paths the Finch component produces: {0} for the first variant, {1} for the second, and so on. Flatten the Unit component's Id output into that one branch per variant rather than grafting it.<br/>" +
                                                                               @"<br/>" +
                                                                               @"Within a branch the two lists are paired by index: unit i gets program i. A Program list shorter than the Unit Id list repeats its last value, so one program name covers every unit.<br/>" +
                                                                               @"<br/>" +
                                                                               @"<b>Programs</b><br/>" +
                                                                               @"Names must already exist in the project; list them with the Programs component. An unknown name is reported in the Rhino command line, not on the component.<br/>" +
                                                                               @"<br/>" +
                                                                               @"<b>Sending</b><br/>" +
                                                                               @"Send (S) is a trigger, not a setting. Flip it to true to upload once. Only one project may be connected at a time." });

        /// <summary>
        /// Input names; GetData locates each input by these strings.
        /// </summary>
        private static readonly string unitIdName = "Unit Id";
        private static readonly string programName = "Program";
        /// <summary>
        /// Reuses the receiver's name so the Finch Data input is named the same as on the other
        /// components.
        /// </summary>
        private static readonly string finchDataName = FinchDataPackageReciever.finchDataName;
        private static readonly string sendName = "Send";

        private static readonly string uploadHint = "Needs to be a flat list per variant(FD input)";

        public UnitProgramAssignComponent() : base("Unit Program Assign", "Assign Program",
            "Assigns a program to each unit of a variant",
            "Finch", FinchCategories.Hierarchy.ToString())
        {
            // This worker is the template; Duplicate creates a fresh one with the same parent for
            // each solve.
            BaseWorker = new UnitProgramAssignWorker(this);
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(unitIdName, "UID", $"Unit ids from the Unit component. {uploadHint}",
                GH_ParamAccess.tree);
            pManager.AddTextParameter(programName, "P", $"Program name per unit, paired by index with Unit Id; a short list repeats its last value. Names must exist in the project, see the Programs component. {uploadHint}",
                GH_ParamAccess.tree);
            pManager.AddGenericParameter(finchDataName, "FD",
                "Finch Datapackage containing Variant information",
                GH_ParamAccess.tree);
            pManager.AddBooleanParameter(sendName, "S", "Set to true to upload the data",
                GH_ParamAccess.item);
            // With Send optional and unconnected, GetData leaves send at false, so DoWork uploads
            // nothing.
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }

        /// <summary>
        /// No outputs; results surface as action ids registered on the component, Rhino command
        /// line messages and runtime errors.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        private class UnitProgramAssignWorker : WorkerInstance
        {
            /// <summary>
            /// Filled by GetData on this worker instance and read later by DoWork.
            /// </summary>
            private GH_Structure<GH_String> unitIdTree;
            private GH_Structure<GH_String> programTree;
            private GH_Structure<IGH_Goo> finchDataPackages;

            private bool send = false;

            public UnitProgramAssignWorker(GH_Component parent) : base(parent)
            {
            }

            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                if (!send)
                    return;

                UnitProgramAssignComponent assignComponent = (UnitProgramAssignComponent)Parent;
                // Clears action ids from the previous run before this run registers new ones.
                assignComponent.ActionIdStatus.Clear();

                List<GH_Path> paths = finchDataPackages.Paths.ToList();

                try
                {
                    foreach (GH_Path path in paths)
                    {
                        // Only the first item of each Finch Data branch is used; a branch whose
                        // first item is not a FinchDataPackageType is skipped.
                        var finchDataPackageList = finchDataPackages.get_Branch(path) as List<IGH_Goo>;
                        var finchDataPackage = finchDataPackageList.First() as FinchDataPackageType;
                        if (finchDataPackage == null)
                            continue;

                        // Unit ids arrive as variant id, underscore, unit id. With variant "v1"
                        // the prefix is "v1_", so "v1_u7" is kept and "v2_u7" is skipped.
                        var prefix = finchDataPackage.Value.Variant.Id + "_";

                        List<GH_String> unitIds = unitIdTree.get_Branch(path) as List<GH_String>;
                        List<GH_String> programs = programTree.get_Branch(path) as List<GH_String>;

                        // Keys are lowercased display names. Going through a lookup and taking
                        // First means programs whose names differ only in case collapse to the
                        // first one, instead of failing on a duplicate key.
                        var programDict = finchDataPackage.Value.Project.Programs
                            .ToLookup(p => p.DisplayName.ToLower())
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.First());

                        // Program id to unit ids; each key becomes one upload request.
                        var unitProgramAssign = new Dictionary<string, List<string>>();

                        for (int i = 0; i < unitIds.Count; i++)
                        {
                            // Skipping leaves the index unchanged, so program i still pairs with
                            // unit i even when other variants' ids are interleaved.
                            if (!unitIds[i].Value.StartsWith(prefix))
                                continue;

                            string unitId = GetUnitId(prefix, unitIds[i]);

                            if (unitId == "")
                                continue;

                            // Index pairing with the last program repeated: units a, b, c with
                            // programs X, Y give a→X, b→Y, c→Y.
                            string programDisplayName = i < programs.Count ? programs[i].Value : programs.Last().Value;

                            if (!programDict.ContainsKey(programDisplayName.ToLower()))
                            {
                                GrasshopperHelper.WriteError($"Program {programDisplayName} does not exist for this project");
                                // An unknown name ends the whole run at once: remaining branches
                                // are not processed, Done is not called, and requests already sent
                                // for earlier branches stay sent.
                                return;
                            }

                            var programId = programDict[programDisplayName.ToLower()].Id;

                            if (!unitProgramAssign.ContainsKey(programId))
                                unitProgramAssign.Add(programId, new List<string>());

                            unitProgramAssign[programId].Add(unitId);
                        }

                        int done = 0;
                        foreach (var programId in unitProgramAssign.Keys)
                        {
                            var assignProgramPayload = new AssignProgramPayload { ProgramId = programId, UnitIds = unitProgramAssign[programId] };
                            // Requests are sent one at a time and each is waited on; the returned
                            // action id is registered together with the number of units it covers.
                            var task = SyncHelper.AssignProgram(finchDataPackage.Value.Variant.Id, assignProgramPayload, RhinoHelper.PluginConfig);
                            task.Wait();
                            assignComponent.RegisterActionId(task.Result, unitProgramAssign[programId].Count);

                            GrasshopperHelper.Debug($"Uploaded UnitIds for ProgramId{programId}");
                            done++;
                            // Progress counts programs within the current branch and starts again
                            // for each branch: with 3 programs it reports 1/3, 2/3, then 1.
                            ReportProgress(Id, (double)done / unitProgramAssign.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    assignComponent.AddError(ex.ToString(), GH_RuntimeMessageLevel.Error);
                    GrasshopperHelper.WriteError($"Unit Program Assign Error: {ex}");
                    Logging.CaptureException(ex);
                }

                Done("AssignProgram");
            }

            /// <summary>
            /// Returns the text after the first underscore when the prefix matches, so "v1_u7"
            /// gives "u7"; otherwise it returns "", which DoWork skips.
            /// </summary>
            private string GetUnitId(string variantIdPrefix, GH_String prefixedUnitId)
            {
                if (prefixedUnitId.Value.StartsWith(variantIdPrefix))
                    return prefixedUnitId.Value.Substring(prefixedUnitId.Value.IndexOf('_') + 1);

                return "";
            }

            /// <summary>
            /// Each solve gets a fresh worker, so the input fields and send are never shared
            /// between runs.
            /// </summary>
            public override WorkerInstance Duplicate() => new UnitProgramAssignWorker(Parent);

            /// <summary>
            /// Runs before DoWork and copies the inputs into fields, so DoWork reads only this
            /// snapshot.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                DA.GetDataTree(Params.IndexOfInputParam(unitIdName), out unitIdTree);
                DA.GetDataTree(Params.IndexOfInputParam(programName), out programTree);
                DA.GetDataTree(Params.IndexOfInputParam(finchDataName), out finchDataPackages);
                DA.GetData(sendName, ref send);
            }

            public override void SetData(IGH_DataAccess DA)
            {
            }
        }
    }
}
