/*
 * Base class for background workers that upload data to a variant. GetData reads the parent
 * FinchUploader's variant input tree into finchDataPackages. DoWork returns early when the parent
 * is already uploading or no send is requested. Otherwise it takes the shared document lock and
 * rejects inputs from more than one project. For each branch it asks the subclass for payload
 * wrappers and sends each wrapper to every package in that branch. The SyncHelper call used
 * depends on the wrapper's type string, and every returned action id is registered with a weight
 * on the parent. The finally block releases the lock, clears the parent's uploading flag and calls
 * Done.
 */
using Finch.Api;
using Finch.Api.Payloads;
using Finch.GrasshopperComponents;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperTypes;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using GrasshopperPlugin;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Finch.GrasshopperComponents
{
    public abstract class FinchUploaderWorker : GrasshopperAsyncComponent.FinchSendAsyncWorker
    {
        /// <summary>
        /// These type strings are the switch cases in DoWork, so a subclass wrapper has to use one
        /// of them, or the literals there, to reach a dedicated upload call. Any other string goes
        /// to the generic variant-data upload.
        /// </summary>
        public const string uploadWallGuideSegmentsDataType = "addStoryWalls";
        public const string uploadBuildingMassAndGroupDataType = "updateBuildingMassAndGroups";
        public const string uploadStoryHeightDataType = "story_height";
        public const string uploadWindowsDataType = "updatePlanTemplateWindows";
        public const string uploadBalconiesDataType = "updatePlanTemplateBalconies";
        public const string uploadOuterWallWidthDataType = "updateOuterWallWidth";
        /// <summary>
        /// Filled by GetData and read by DoWork and the branch helpers, so GetData must run first.
        /// </summary>
        protected GH_Structure<IGH_Goo> finchDataPackages;

        protected FinchUploaderWorker(GH_Component _parent) : base(_parent)
        {
        }

        /// <summary>
        /// Subclasses turn the inputs of one branch into upload wrappers. Returning null skips the
        /// branch, and any exception is recorded on the parent and then rethrown.
        /// </summary>
        public abstract List<VariantDataWrapper> ConvertToVariantData(GH_Path branchPath);

        /// <summary>
        /// Get the prefix that every id belongs to for this branch, i.e "{variantId}_".
        /// </summary>
        protected string GetVariantIdPrefix(GH_Path branchPath)
        {
            // Only the first item of the branch is checked. For example, a variant id "v1" gives
            // the prefix "v1_", and an empty branch or a non-package first item gives "".
            if (finchDataPackages.get_Branch(branchPath) is List<IGH_Goo> list && list.Count > 0 &&
                list[0] is FinchDataPackageType package)
            {
                return package.Value.Variant.Id + "_";
            }

            return "";
        }

        /// <summary>
        /// Get the project of the first data package at branchPath
        /// </summary>
        protected Project GetProject(GH_Path branchPath)
        {
            // Uses the same first-item rule as GetVariantIdPrefix and returns null when that item
            // isn't a data package.
            if (finchDataPackages.get_Branch(branchPath) is List<IGH_Goo> list && list.Count > 0 &&
                list[0] is FinchDataPackageType package)
            {
                return package.Value.Project;
            }

            return null;
        }

        /// <summary>
        /// Strip the variant id prefix from a prefixed story id.
        /// Returns an empty string when the id doesn't start with the prefix.
        /// </summary>
        protected static string StripVariantPrefix(string variantIdPrefix, string prefixedStoryId)
        {
            // For example, prefix "v1_" turns "v1_s3" into "s3", while "v2_s3" gives "". The
            // comparison uses string.StartsWith with the current culture.
            if (prefixedStoryId.StartsWith(variantIdPrefix))
            {
                return prefixedStoryId.Substring(variantIdPrefix.Length);
            }

            return "";
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            // The as-cast gives null for any other parent type, and the next line would then
            // throw.
            var finchUploader = this.Parent as FinchUploader;

            // The variant input is read as a whole tree, so DoWork can walk its paths and
            // branches.
            DA.GetDataTree(finchUploader.Params.IndexOfInputParam(FinchUploader.variantName),
                out this.finchDataPackages);

            base.GetData(DA, Params);
        }

        /// <summary>
        /// Nothing is written to outputs. Results are reported through the parent's Errors and
        /// registered action ids.
        /// </summary>
        public override void SetData(IGH_DataAccess DA)
        {
        }

        public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
        {
            base.DoWork(ReportProgress, Done);

            var uploader = this.Parent as FinchUploader;

            // AllData(true) skips null items, and this count is the denominator for the progress
            // fraction.
            var total = finchDataPackages.AllData(true).Count();

            var count = 0;

            // An upload already in progress on the parent makes this run return without taking the
            // lock.
            if (uploader.uploadingData)
            {
                GrasshopperHelper.Debug("FinchUploader skipping, Parent is uploading ");
                return;
            }


            if (!this.sendData && !uploader.uploadingData)
            {
                GrasshopperHelper.Debug("FinchUploader skipping, sendData:" + this.sendData + " parent uploading:" +
                                        uploader.uploadingData);
                return;
            }

            // Monitor.Enter with the ref flag sets locked only once the lock is held, so the
            // finally block releases only a lock that was actually taken.
            bool locked = false;
            try
            {
                Monitor.Enter(SyncHelper.DocumentLock, ref locked);
                var numberOfProjects = GrasshopperHelper.CheckNumberOfProjects(finchDataPackages);
                // More than one project is reported as an error. The return still passes through
                // the finally block, which calls Done.
                if (numberOfProjects > 1)
                {
                    uploader.Errors.Add(("To many projects (" + numberOfProjects + ") connected",
                        GH_RuntimeMessageLevel.Error));
                    return;
                }

                // The flag is set only after the project check and is cleared in the finally block
                // whatever the outcome.
                uploader.uploadingData = true;

                GrasshopperHelper.Debug("FinchUploader uploading " + finchDataPackages.Paths.Count +
                                        " path(s) found");
                List<GH_Path> paths = this.finchDataPackages.Paths?.ToList();
                // Clearing here means the parent tracks only the action ids registered by this
                // run.
                uploader.ActionIdStatus.Clear();

                foreach (var path in paths)
                {
                    var branch = finchDataPackages.get_Branch(path);


                    List<VariantDataWrapper> variantDataWrappers = null;
                    try
                    {
                        variantDataWrappers = ConvertToVariantData(path);
                    }
                    catch (OutdatedDataException e)
                    {
                        uploader.Errors.Add(("Input data is outdated, please refesh the Finch Component.",
                            GH_RuntimeMessageLevel.Error));
                        GrasshopperHelper.Debug("Input data is outdated, please refesh the Finch Component.");
                        // The rethrown exception reaches the empty OutdatedDataException catch
                        // below, so the message added here is the only one reported.
                        throw;
                    }
                    catch (Exception e)
                    {
                        uploader.Errors.Add(("Error converting to VariantData, is the input tree structure correct?" +
                                             e.Message,
                            GH_RuntimeMessageLevel.Error));
                        GrasshopperHelper.Debug(
                            "Error converting to VariantData, is the input tree structure correct?");
                        // The rethrown exception reaches the general catch below, which logs it
                        // and adds a second error message.
                        throw;
                    }

                    // A skipped branch reports no progress for its packages, so the progress bar
                    // can end below 1.
                    if (variantDataWrappers is null)
                    {
                        continue;
                    }

                    uploader.UpdateMessage("Uploading...");
                    // The foreach casts each item to FinchDataPackageType, so any other item type
                    // throws and ends the whole upload through the general catch.
                    foreach (FinchDataPackageType finchDataPackageType in branch)
                    {
                        GrasshopperHelper.Debug("Uploading " + count + "/" + total);
                        var finchDataPackage = finchDataPackageType.Value;


                        // Every wrapper goes to every package in the branch, so each variant in
                        // that branch receives the same data.
                        foreach (var variantDataWrapper in variantDataWrappers)
                        {
                            // A weight of 0 is treated as unset and becomes 1.
                            int variantDataWeight = 1;

                            if (variantDataWrapper.Weight != 0)
                            {
                                variantDataWeight = variantDataWrapper.Weight;
                            }

                            switch (variantDataWrapper.VariantDataType)
                            {
                                case uploadStoryHeightDataType:
                                    var storyHeight = variantDataWrapper.VariantData as StoryHeightPayLoad;

                                    Task<string> storyHeightTask =
                                        SyncHelper.UploadStoryHeight(finchDataPackage.Variant.Id, storyHeight,
                                            RhinoHelper.PluginConfig);

                                    // Wait blocks this worker thread until the upload finishes. A
                                    // failed task throws an AggregateException that the general
                                    // catch handles.
                                    storyHeightTask.Wait();
                                    uploader.RegisterActionId(storyHeightTask.Result, variantDataWeight);
                                    break;
                                case "building_name":
                                    var buildingName = variantDataWrapper.VariantData as BuildingName;

                                    Task<string> buildingNameTask =
                                        SyncHelper.UploadBuildingName(finchDataPackage.Variant.Id, buildingName,
                                            RhinoHelper.PluginConfig);

                                    buildingNameTask.Wait();
                                    uploader.RegisterActionId(buildingNameTask.Result, variantDataWeight);
                                    break;
                                case uploadBuildingMassAndGroupDataType:
                                    Dictionary<string, VariantData> bmgValue =
                                        variantDataWrapper.VariantData as
                                            Dictionary<string, VariantData>;

                                    Task<string> bmgTask =
                                        SyncHelper.UploadBuildingMassAndGroup(finchDataPackage.Variant.Id, bmgValue,
                                            RhinoHelper.PluginConfig);

                                    bmgTask.Wait();
                                    uploader.RegisterActionId(bmgTask.Result, variantDataWeight);

                                    GrasshopperHelper.Debug("BuildingMass and Group sent to backend " +
                                                            bmgTask.Result + " ");
                                    break;
                                case uploadWallGuideSegmentsDataType:
                                    var wallSegmentPayload =
                                        variantDataWrapper.VariantData as WallGuideSegmentPayload;

                                    Task<string> segmentTask =
                                        SyncHelper.UploadWallGuideSegments(finchDataPackage.Variant.Id, wallSegmentPayload,
                                            RhinoHelper.PluginConfig);

                                    segmentTask.Wait();
                                    // Wall segments are weighted by their segment count, not by
                                    // the wrapper weight.
                                    uploader.RegisterActionId(segmentTask.Result,
                                        wallSegmentPayload.WallGuideSegments.Length);
                                    break;
                                case "removeStoryPlans":
                                    var removeStoryPlansPayload = variantDataWrapper.VariantData as
                                        RemoveStoryPlansPayload;

                                    Task<string> removeStoryPlanTask = SyncHelper.RemoveStoryPlans(
                                        finchDataPackage.Variant.Id, removeStoryPlansPayload, RhinoHelper.PluginConfig);
                                    removeStoryPlanTask.Wait();
                                    // Story plan removal is weighted by the number of plans in the
                                    // payload.
                                    uploader.RegisterActionId(removeStoryPlanTask.Result,
                                        removeStoryPlansPayload.StoryPlans.Count);
                                    break;
                                case uploadWindowsDataType:
                                    WindowUploadPayload windowUploadPayload =
                                        variantDataWrapper.VariantData as WindowUploadPayload;

                                    Task<List<string>> windowUploadTask = SyncHelper.UploadWindowsToPlanTemplates(
                                        finchDataPackage.Variant.Id, windowUploadPayload,
                                        GeometryHelper.TransformWindowsToLocalCoords, RhinoHelper.PluginConfig);
                                    windowUploadTask.Wait();
                                    List<string> windowActionIds = windowUploadTask.Result;
                                    if (windowActionIds.Count > 0)
                                    {
                                        // The wrapper weight is split evenly across the returned
                                        // ids with integer division, but never below 1. For
                                        // example, weight 10 with 3 ids gives 3 each, and weight 2
                                        // with 5 ids gives 1 each. An empty id list registers
                                        // nothing.
                                        int weight = Math.Max(1, variantDataWeight / windowActionIds.Count);
                                        foreach (string actionId in windowActionIds)
                                        {
                                            uploader.RegisterActionId(actionId, weight);
                                        }
                                    }

                                    break;
                                case uploadBalconiesDataType:
                                    BalconyUploadPayload balconyUploadPayload =
                                        variantDataWrapper.VariantData as BalconyUploadPayload;

                                    Task<List<string>> balconyUploadTask = SyncHelper.UploadBalconiesToPlanTemplates(
                                        finchDataPackage.Variant.Id, balconyUploadPayload,
                                        GeometryHelper.TransformBalconiesToLocalCoords, RhinoHelper.PluginConfig);
                                    balconyUploadTask.Wait();
                                    List<string> balconyActionIds = balconyUploadTask.Result;
                                    if (balconyActionIds.Count > 0)
                                    {
                                        // This uses the same split as the window upload, e.g.
                                        // weight 6 with 4 ids gives 1 each.
                                        int weight = Math.Max(1, variantDataWeight / balconyActionIds.Count);
                                        foreach (string actionId in balconyActionIds)
                                        {
                                            uploader.RegisterActionId(actionId, weight);
                                        }
                                    }

                                    break;
                                case uploadOuterWallWidthDataType:
                                    // Outer wall width is sent as a generic action whose type is
                                    // the wrapper's type string and whose payload is the wrapper's
                                    // raw data.
                                    FinchAction outerWallWidthAction = new FinchAction()
                                    {
                                        Type = uploadOuterWallWidthDataType,
                                        Payload = variantDataWrapper.VariantData
                                    };

                                    Task<string> outerWallWidthTask = SyncHelper.UploadAction(
                                        finchDataPackage.Variant.Id, outerWallWidthAction, RhinoHelper.PluginConfig);

                                    outerWallWidthTask.Wait();
                                    uploader.RegisterActionId(outerWallWidthTask.Result, variantDataWeight);
                                    break;
                                default:
                                    // Any other type is wrapped as version "1" variant data and
                                    // uploaded to the wrapper's own VariantDataPath.
                                    var dataToUpload = new VariantData
                                    {
                                        Type = variantDataWrapper.VariantDataType,
                                        Version = "1",
                                        Value = variantDataWrapper.VariantData
                                    };

                                    Task<string> variantTask = SyncHelper.UploadVariantData(finchDataPackage.Variant.Id,
                                        variantDataWrapper.VariantDataPath, dataToUpload, RhinoHelper.PluginConfig);

                                    variantTask.Wait();
                                    uploader.RegisterActionId(variantTask.Result, variantDataWeight);


                                    GrasshopperHelper.Debug(variantTask.Result + " sent to backend");
                                    break;
                            }
                        }

                        count++;
                        // Progress advances once per package, after all of its wrappers are sent.
                        // For example, 4 packages report 0.25, 0.5, 0.75 and 1.
                        ReportProgress(this.Id, (double) count / (double) total);
                    }
                }
            }
            catch (OutdatedDataException e)
            {
            }
            catch (Exception e)
            {
                // Errors from uploads, casts or rethrown conversion failures are logged and shown
                // on the parent.
                Logging.CaptureException(e);
                uploader.Errors.Add(("Error uploading data " + e.Message,
                    GH_RuntimeMessageLevel.Error));
            }
            finally
            {
                // Runs on every path out of the try block, so a failed upload still frees the lock
                // and the flag and signals Done.
                if (locked) Monitor.Exit(SyncHelper.DocumentLock);
                uploader.uploadingData = false;
                Done("FinchUploader:Finished Uploading");
            }
        }
    }
}
