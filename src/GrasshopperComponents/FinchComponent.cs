/*
 * Resolves a project and a set of variants from text inputs, downloads only the variant data paths
 * that downstream components ask for, and outputs one data package per variant, each in its own
 * tree branch. The worker's GetData copies the inputs onto the parent component. DoWork runs under
 * a static lock: it reloads the shared project list when needed, matches the project and variants,
 * opens the websocket, and compares the requested paths with the previous list to decide whether
 * to reuse or re-download manifests and data. SetData then publishes the tree. Manifests are
 * cached by variant id and downloaded data by instance guid plus variant id; both caches are
 * static and are cleared together. Websocket updates either re-solve the component or only mark it
 * outdated, depending on autoSync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using GrasshopperAsyncComponent;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;
using Finch.GrasshopperTypes;
using Finch.Api;
using Finch.GrasshopperPlugin;
using Finch.GrasshopperComponents;
using GrasshopperPlugin;

namespace Finch.GrasshopperComponents
{
    /// <summary>
    /// Component state is split between instance fields, which the worker reads and writes through
    /// Parent, and static caches that every instance of this component on the canvas shares.
    /// </summary>
    public class FinchComponent : GH_AsyncComponent
    {
        /// <summary>
        /// The input name of the project
        /// </summary>
        public static readonly string projectInputName = "Project";
        /// <summary>
        /// The input name of the variants
        /// </summary>
        public static readonly string variantsInputName = "Variants";

        /// <summary>
        /// The input name of the refresh
        /// </summary>
        public static readonly string refreshInputName = "Refresh Data";

        /// <summary>
        /// Reused from the receiver type so the name registered in RegisterOutputParams matches the
        /// lookups in CheckOutputChange and SetData; the index lookups depend on these strings
        /// being equal.
        /// </summary>
        private static readonly string finchDataName = FinchDataPackageReciever.finchDataName;
        
        /// <summary>
        /// When this path is among the requested paths, a project-level template is fetched after
        /// the variant data and stored under this same key in the variant's data dictionary.
        /// </summary>
        public static readonly string planobjectTemplatePath = "project/plan_object_template";

        /// <summary>
        /// When this path is requested, the site default of the first outer wall width entry is
        /// stored under this key, but only if that entry and its site value exist.
        /// </summary>
        public static readonly string outerWallWidthsPath = "outer_wall_widths";

        /// <summary>
        /// The selected project, can be a name or an id
        /// </summary>
        public string selectedProject;
        /// <summary>
        /// The selected variant, can be a name or an id, a list of variants can be given with wildcard '*'
        /// </summary>
        public string selectedVariants;

        /// <summary>
        /// The output of the Finch Component, a structure of Finch datapackages
        /// </summary>
        public readonly GH_Structure<FinchDataPackageType> finchDataPackageTypesOutput = new GH_Structure<FinchDataPackageType>();
        /// <summary>
        /// The current list of VariantDataInfo paths that will be available in the plugin
        /// </summary>
        public List<string> currentVariantDataInfoList;
        /// <summary>
        /// Cache of all called projects, shared by all instances of the component
        /// </summary>
        public static List<Project> allProjects = null;

        /// <summary>
        /// Cache dictionary of variantDatasInfo, it stores all VariantDataInfo received from the Finch Api for every variant
        /// </summary>
        public static readonly Dictionary<string, List<VariantDataInfo>> variantDatasInfo = new Dictionary<string, List<VariantDataInfo>>();
        /// <summary>
        /// Cache dictionary of variantDatas, it stores all VariantData fully downloaded for every variant of each component instance, the dictionary is evaluated against the currentVariantDataInfoList
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, VariantData>> variantDatas = new Dictionary<string, Dictionary<string, VariantData>>();

        /// <summary>
        /// Saved and loaded under "AutoSync"; it decides whether a websocket update re-solves the
        /// component or only sets the outdated label.
        /// </summary>
        public bool autoSync;
        /// <summary>
        /// One-shot request for DoWork to reload projects and clear both caches; DoWork resets it
        /// before reloading, so each request causes one reload.
        /// </summary>
        public bool doRefresh;

        /// <summary>
        /// List of VariantData paths that are being downloaded currently, should only happen when the download times out
        /// </summary>
        public readonly HashSet<string> downloadingData;
        /// <summary>
        /// Built with five callbacks; it is opened in DoWork before any data is fetched, and again
        /// in RefreshData.
        /// </summary>
        private readonly WebSocketHelper webSocketHelper;

        public FinchComponent() : base("Finch", "Finch", "Downloads the data of Finch variants", "Finch", FinchCategories.Finch.ToString())
        {
            // Duplicate creates fresh workers from this parent, so per-solve worker state such as
            // the refresh flag starts from its default each time.
            BaseWorker = new FinchWorker(this);
            downloadingData = new HashSet<string>();
            currentVariantDataInfoList = new List<string>();
            webSocketHelper = new WebSocketHelper(OnVariantDataUpdated, OnError, OnVariantProcessed, OnVariantProcessing, OnResourceChanged);
            // Enabling or disabling any instance drops the shared project cache, so the next solve
            // of every instance reloads projects.
            ObjectChanged += DetectEnableDisable;
        }

        /// <summary>
        /// Each worker instance keeps its own Refresh input value, but the lock is static, so
        /// workers from all component instances run DoWork one after another.
        /// </summary>
        public class FinchWorker : WorkerInstance
        {
            /// <summary>
            /// The thread lock, used to make sure that only one thread of the running worker is running
            /// </summary>
            private static readonly object threadLock = new object();
            /// <summary>
            /// Is a refresh requested through the refresh input
            /// </summary>
            private bool refresh = false;
            public FinchWorker(GH_Component _parent) : base(_parent)
            {
            }

            /// <summary>
            /// Progress counts one step for each variant's manifest plus one step for each
            /// requested path. With 2 variants and 3 paths the total is 2*(3+1)=8: the first
            /// variant reports 1 after its manifest and then 2, 3 and 4 for its downloads, and the
            /// second variant reports 5 through 8. Every early exit calls Done with a reason string
            /// before returning.
            /// </summary>
            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                // The thread lock works like this: The first thread to reach the critical section will execute everything first, Threads that enter the critical section after the first will have to wait for
                // the first thread to finish the critical section before they can start executing it, the thread are executed in the order they have reached the critical section
                // thus it cannot happen that multiple threads or workers are running at the same time
                AnalyticsHelper.Track("gh_component");
                // All of the blocking waits on network tasks below happen while the lock is held,
                // so a slow download also holds back every other queued worker.
                lock (threadLock)
                {
                    FinchComponent parent = Parent as FinchComponent;
                    // selectedVariants is a single newline-joined string, so Count() counts
                    // characters; the value is zero only when both the Variants input and the
                    // panel fallback in GetData produced nothing.
                    if (parent.selectedProject == null || parent.selectedVariants == null || parent.selectedVariants.Count() == 0)
                    {
                        Done("FinchAsyncComponent:no project or variant selected");
                        return;
                    }
                    LogHelper.Debug("SelectedProject:" + parent.selectedProject, "[Finch] ");
                    LogHelper.Debug("SelectedVariant:" + parent.selectedVariants, "[Finch] ");
                    // Projects are reloaded when the shared cache is empty, when the Refresh input
                    // is true, or when the component flagged a refresh.
                    if ((allProjects == null) || refresh || parent.doRefresh)
                    {
                        // The flag is reset before the reload, so a failed reload does not retry
                        // on every later solve unless another refresh is requested.
                        parent.doRefresh = false;
                        try
                        {
                            ReportProgress(Id, 0);
                            // RefreshProjects writes the static cache directly; Wait blocks this
                            // worker thread until the fetch finishes. A null result is treated as
                            // not logged in.
                            var loadingAllProjects = RefreshProjects();
                            loadingAllProjects.Wait();
                            if(allProjects == null)
                            {
                                parent.AddError("Failed to load Projects and Variants, make sure that you are logged into the Finch Rhino plugin", GH_RuntimeMessageLevel.Error);
                                Done("FinchAsyncComponent:no projects");
                                return;
                            }
                            // Runs only after a successful reload, so manifests and data that were
                            // cached under the old project list are fetched again.
                            ClearCachedData();
                        }
                        catch (Exception ex)
                        {
                            // A thrown failure is logged, and execution continues to project
                            // matching with the cache as it stands.
                            Logging.CaptureException(ex);
                            GrasshopperHelper.Debug("Failed loading projects " + ex.Message);
                        }
                    }
                    // Matching is by name or id against the cached list; a name can match several
                    // projects, and listing their ids lets the user enter one of them instead.
                    var projects = FindProject();
                    if (projects.Count > 1)
                    {
                        // the more than one projects problem can be solved by using the id directly as a direct id will only return one matching project
                        string ids = "";
                        foreach (Project p in projects)
                        {
                            ids += p.Id + " ";
                        }
                        UIThreadHelper.ShowError("More than one project with the same name " + parent.selectedProject + "," + Environment.NewLine +
                            "You can try to access them with the guids " + ids + " ", "Finch Grasshopper");
                        parent.AddError("More than one project with the same name " + parent.selectedProject, GH_RuntimeMessageLevel.Error);

                        Done("FinchAsyncComponent:More than one project with the same name");
                        return;
                    }
                    else if (projects.Count == 0){
                        parent.AddError("No project found with the name or id " + parent.selectedProject, GH_RuntimeMessageLevel.Error);
                        Done("FinchAsyncComponent:Project not found");
                        return;
                    }
                    if (!refresh) GrasshopperHelper.Info("Refreshing Finch Data");
                    // Exactly one project remains at this point, because the branches above return
                    // on zero matches and on more than one.
                    Project myProject = projects[0];
                    List<Variant> myVariants = FindVariants(myProject);
                    if (myVariants.Count == 0)
                    {
                        parent.AddError("No matching variant found for " + parent.selectedVariants, GH_RuntimeMessageLevel.Error);
                        // Clearing here keeps SetData from publishing packages left over from an
                        // earlier solve.
                        parent.finchDataPackageTypesOutput.Clear();
                        Done("FinchAsyncComponent:Variant not found");
                        return;
                    }
                    // OnVariantDataUpdated checks incoming websocket events against this list, so
                    // only events for the variants matched here have any effect.
                    parent.ActiveVariants = myVariants;

                    // The connection is awaited synchronously before data is fetched.
                    var openWebsocket = parent.webSocketHelper.OpenWebSocket();
                    openWebsocket.Wait();

                    // CheckOutputChange below also replaces currentVariantDataInfoList when the
                    // set of requested paths differs, and that list drives the manifest and data
                    // steps in the loop.
                    List<FinchDataPackageType> dataPackages = GetDataPackages(myProject, myVariants);
                    // populates currentVariantDataInfoList and check for change
                    bool outputChanged = CheckOutputChange();

                    // The +1 per package is the manifest step; the other steps are one per
                    // requested path.
                    int variantsDone = 0;
                    int variantsTotal = (dataPackages.Count * (parent.currentVariantDataInfoList.Count + 1));

                    // The output is rebuilt from scratch. Branches are {0}, {1}, and so on, and
                    // the index advances only for appended packages, so a skipped null package
                    // leaves no gap.
                    parent.finchDataPackageTypesOutput.Clear();
                    GH_Path outputIndex = new GH_Path(0);
                    foreach (FinchDataPackageType finchDataPackageType in dataPackages)
                    {
                        if (finchDataPackageType == null)
                            continue;
                        FinchDataPackage finchDataPackage = finchDataPackageType.Value;
                        List<VariantDataInfo> variantDataInfos = new List<VariantDataInfo>();
                        // A cached manifest is reused only when the requested paths are unchanged;
                        // when they changed, the manifest is fetched again even if it is cached.
                        if (variantDatasInfo.ContainsKey(finchDataPackage.Variant.Id) && !outputChanged)
                        {
                            variantDataInfos = variantDatasInfo[finchDataPackage.Variant.Id];
                            variantsDone++;
                            ReportProgress(Id, (double)variantsDone / variantsTotal);
                        }
                        else if (parent.currentVariantDataInfoList.Count > 0) {
                            var loadVariantDataInfo = SyncHelper.FetchManifestData(finchDataPackage.Variant.Id, RhinoHelper.PluginConfig);
                            loadVariantDataInfo.Wait();
                            variantsDone++;
                            ReportProgress(Id, (double)variantsDone / variantsTotal);
                            // Leaving here abandons the rest of the loop; packages already
                            // appended to the output remain there.
                            if (loadVariantDataInfo.Status != TaskStatus.RanToCompletion)
                            {
                                Done("FinchAsyncComponent: Loading Manifest did not run to completion");
                                GrasshopperHelper.Debug("Loading Variant Data Info task did not run to completion " + loadVariantDataInfo.Status);
                                return;
                            }
                            variantDataInfos = loadVariantDataInfo.Result;
                            // The freshly fetched manifest is stored only if the key is absent, so
                            // an existing cache entry for this variant is not overwritten.
                            if(!variantDatasInfo.ContainsKey(finchDataPackage.Variant.Id))
                                variantDatasInfo[finchDataPackage.Variant.Id] = variantDataInfos;
                        }

                        // Data is cached per component instance by prefixing the instance guid,
                        // while manifests are shared across instances by bare variant id.
                        string variantDataKey = parent.InstanceGuid + finchDataPackage.Variant.Id;
                        if (variantDatas.ContainsKey(variantDataKey) && !outputChanged)
                        {
                            finchDataPackage.VariantData = variantDatas[variantDataKey];
                        }
                        else
                        {
                            GrasshopperHelper.Debug("Downloading data for variant " + finchDataPackage.Variant.Id + " downloadingData:" + parent.downloadingData.Contains(finchDataPackage.Variant.Id));
                            // The progress counters are passed by value; the outer counter is
                            // advanced separately after the package is appended.
                            var loadVariantData = GetVariantData(variantDataInfos, finchDataPackage.Variant.Id, ReportProgress, variantsDone, variantsTotal);
                            loadVariantData.Wait();
                            if (loadVariantData.Status != TaskStatus.RanToCompletion)
                            {
                                Done("FinchAsyncComponent:Loading Variant Data did not run to completion");
                                GrasshopperHelper.Debug("Loading Variant Data task did not run to completion " + loadVariantData.Status);
                                return;
                            }
                            finchDataPackage.VariantData = loadVariantData.Result;
                            // we always load the plan object templates if they exist in the current manifest
                            if (parent.currentVariantDataInfoList.Contains(planobjectTemplatePath))
                            {
                                // Templates are fetched by project id, not variant id, so every
                                // variant of the project receives the same template value.
                                var planObjectTemplateTask = Task.Run(async () => await SyncHelper.FetchPlanObjectTemplate(finchDataPackage.Project.Id, RhinoHelper.PluginConfig));
                                planObjectTemplateTask.Wait();
                                VariantData newData = new VariantData();
                                newData.Value = planObjectTemplateTask.Result;
                                newData.Type = "plan_object_templates";
                                finchDataPackage.VariantData.Add(planobjectTemplatePath, newData);
                            }
                            // we always load the outer wall width if they exist in the current manifest
                            if (parent.currentVariantDataInfoList.Contains(outerWallWidthsPath))
                            {
                                // The manifest indexer relies on the cache entry existing. It
                                // does, because reaching this branch needs a non-empty path list,
                                // and that same condition either used the cached manifest or
                                // stored the fetched one above.
                                var defaultWallWidthsTask = Task.Run(async () => await SyncHelper.DownloadDefaultWallWidths(finchDataPackage.Variant, variantDatasInfo[finchDataPackage.Variant.Id], RhinoHelper.PluginConfig));
                                defaultWallWidthsTask.Wait();
                                Dictionary<string, WallDefaultWidth> defaultWallWidths = defaultWallWidthsTask.Result;
                                // Only the first entry of the returned dictionary is used; a null
                                // dictionary or a missing site value adds nothing.
                                WallDefaultWidth outerWall = defaultWallWidths?.Values.FirstOrDefault();
                                if(outerWall?.Value?.Site != null)
                                {
                                    VariantData newData = new VariantData();
                                    newData.Value = outerWall.Value.Site.Default;
                                    newData.Type = "outer_wall_widths";
                                    finchDataPackage.VariantData.Add(outerWallWidthsPath, newData);
                                }
                            }
                            // Empty results are not cached, so a variant whose download was
                            // skipped because it was already in progress is fetched again on a
                            // later solve.
                            if (finchDataPackage.VariantData != null && finchDataPackage.VariantData.Count > 0) {
                                variantDatas[variantDataKey] = finchDataPackage.VariantData;
                            }
                        }

                        parent.finchDataPackageTypesOutput.Append(new FinchDataPackageType(finchDataPackage), outputIndex);
                        outputIndex = outputIndex.Increment(0);
                        // Skips the counter past this variant's per-path steps, whether they were
                        // downloaded or taken from the cache, so the next variant's progress
                        // continues from there.
                        variantsDone+= parent.currentVariantDataInfoList.Count;
                    }
                    Done($"FinchAsyncComponent:All done refresh={refresh}");
                }
            }
            /// <summary>
            /// Gathers the union of paths requested by every object downstream of the data output
            /// and compares it with the stored list as sets. For example, a stored [a,b] against a
            /// new [b,c] finds a removed and c added, so it stores [b,c] and returns true. A change
            /// in order alone returns false.
            /// </summary>
            private bool CheckOutputChange()
            {
                FinchComponent component = Parent as FinchComponent;
                List<string> variantDataInfoPathToDownload = new List<string>();
                // Requires the output registered under finchDataName; the index lookup depends on
                // that name.
                IGH_Param outputParam = component.Params.Output[component.Params.IndexOfOutputParam(finchDataName)];
                foreach (IGH_Param recipientParam in outputParam.Recipients)
                {
                    // A recipient is an input parameter, and GetTopLevel resolves it to the object
                    // that owns it, which is what the recursive search inspects.
                    IGH_DocumentObject recipientObject = recipientParam.Attributes.GetTopLevel.DocObject;
                    variantDataInfoPathToDownload = variantDataInfoPathToDownload.Union(FindFinchDataPackageRecievers(recipientObject)).ToList();
                }
                var removedDataPaths = component.currentVariantDataInfoList.Except(variantDataInfoPathToDownload).ToList();
                var addedDataPaths = variantDataInfoPathToDownload.Except(component.currentVariantDataInfoList).ToList();
                if (addedDataPaths.Count == 0 && removedDataPaths.Count == 0)
                {
                    return false;
                }
                else
                {
                    component.currentVariantDataInfoList = variantDataInfoPathToDownload;
                    return true;
                }
            }
            /// <summary>
            /// Walks downstream recursively. An object implementing IVariantData ends the walk and
            /// supplies its own path list; plain components and standalone parameters forward the
            /// walk to all of their recipients; any other object contributes nothing. Union removes
            /// duplicate paths at each level.
            /// </summary>
            private List<string> FindFinchDataPackageRecievers(IGH_DocumentObject documentObject)
            {
                List<string> variantDataInfoPathList = new List<string>();
                // The IVariantData check comes first, so a component that also implements that
                // interface stops the walk instead of being searched through.
                if (documentObject is IVariantData variantDataComponent)
                {
                    // all non custom components implemented by the Finch Plugin will have VariantData implemented
                    return variantDataComponent.VariantData;
                }
                else if (documentObject is GH_Component component)
                {
                    // Every output of an intermediate component is followed, because data from any
                    // of them may reach a receiver further downstream.
                    foreach (IGH_Param param in component.Params.Output)
                    {
                        foreach (IGH_Param recipientParam in param.Recipients)
                        {
                            IGH_DocumentObject innerRecipientObject = recipientParam.Attributes.GetTopLevel.DocObject;
                            variantDataInfoPathList = variantDataInfoPathList.Union(FindFinchDataPackageRecievers(innerRecipientObject)).ToList();
                        }
                    }
                    return variantDataInfoPathList;
                }
                else if (documentObject is IGH_Param param)
                {
                    // Standalone parameters such as relays pass data through unchanged, so their
                    // recipients are searched the same way.
                    foreach (IGH_Param recipientParam in param.Recipients)
                    {
                        IGH_DocumentObject recipientObject = recipientParam.Attributes.GetTopLevel.DocObject;
                        variantDataInfoPathList = variantDataInfoPathList.Union(FindFinchDataPackageRecievers(recipientObject)).ToList();
                    }
                    return variantDataInfoPathList;
                }
                return variantDataInfoPathList;
            }
            /// <summary>
            /// Downloads only the manifest entries whose paths were requested, all at once, and
            /// returns them keyed by path. The per-component downloadingData set marks the variant
            /// during the download and is cleared in finally, even when a download throws.
            /// </summary>
            private async Task<Dictionary<string, VariantData>> GetVariantData(List<VariantDataInfo> variantDataInfos, string variantId, Action<string, double> ReportProgress, int variantsDone, int variantsTotal) {
                FinchComponent parent = Parent as FinchComponent;
                // if the variant is already being downloaded by another thread, we return an empty dictionary
                // the later solution will reuse the cached variant data since it should be available by then
                if (parent.downloadingData.Contains(variantId))
                    return new Dictionary<string, VariantData>();
                // add the variant to the dictionary of variants being downloaded
                parent.downloadingData.Add(variantId);
                // Downloads complete concurrently, so results are collected in a
                // ConcurrentDictionary and copied into a plain Dictionary at the end.
                ConcurrentDictionary<string, VariantData> variantDataList = new ConcurrentDictionary<string, VariantData>();
                // Paths in the manifest that no downstream component requested are never
                // downloaded.
                List<VariantDataInfo> inputVariantDataInfos = variantDataInfos.Where(variantDataInfo => parent.currentVariantDataInfoList.Contains(variantDataInfo.Path)).ToList();
                try
                {
                    await Task.WhenAll(inputVariantDataInfos.Select(async variantDataInfo =>
                    {
                        VariantData variantData = await GrasshopperHelper.FetchVariantDataFromUrl(variantDataInfo.Url);
                        variantDataList[variantDataInfo.Path] = variantData;
                        // variantsDone is this method's own copy of the counter; Interlocked gives
                        // each concurrent completion a distinct progress number.
                        int currentDone = Interlocked.Increment(ref variantsDone);
                        GrasshopperHelper.Debug("Loading(" + variantDataInfo.Path + ") " + currentDone + "/" + variantsTotal);
                        ReportProgress(Id, (double)currentDone / variantsTotal);
                    }));
                }
                finally
                {
                    // Removing the marker in finally means a failed download does not block later
                    // attempts for the same variant.
                    parent.downloadingData.Remove(variantId);
                }
                return new Dictionary<string, VariantData>(variantDataList);
            }

            /// <summary>
            /// Fetches every variant of the project, then matches each newline-separated pattern by
            /// lowercased name with wildcards, or else by id. Results keep pattern order and
            /// contain no duplicates.
            /// </summary>
            private List<Variant> FindVariants(Project project)
            {
                FinchComponent parent = Parent as FinchComponent;
                var loadingVariants = Task.Run(() => SyncHelper.FetchVariants(project.Id, RhinoHelper.PluginConfig));
                loadingVariants.Wait();
                List<Variant> allVariants = loadingVariants.Result;
                // Splitting on each newline character leaves empty strings after a Windows line
                // ending; for example "a\r\nb\r\n" gives "a", "", "b", "".
                List<string> variantNamePatterns = parent.selectedVariants.ToLower().Split(Environment.NewLine.ToCharArray()).ToList();
                // This shortcut applies only when the whole string is exactly "*". Text from the
                // Variants input always ends in a newline, so it becomes several patterns and goes
                // through the matching loop instead.
                if(variantNamePatterns.Count() == 1 && variantNamePatterns[0] == "*")
                {
                    return allVariants;
                }
                else
                {
                    List<Variant> foundVariants = new List<Variant>();
                    foreach (string name in variantNamePatterns)
                    {
                        bool found = false;
                        foreach (Variant variant in allVariants)
                        {
                            Variant toAdd = null;
                            // first try to match via name
                            if (Regex.IsMatch(variant.Name.ToLower(), GrasshopperHelper.WildCardToRegular(name)))
                            {
                                toAdd = variant;
                            }
                            else if (variant.Id == name)
                            {
                                toAdd = variant;
                            }
                            // A variant matched by several patterns is added once; a pattern whose
                            // matches were all added by earlier patterns leaves found false and is
                            // logged.
                            if (toAdd != null && !foundVariants.Contains(toAdd))
                            {
                                foundVariants.Add(toAdd);
                                found = true;
                            }
                        }
                        // Empty patterns produced by the newline split are not reported.
                        if (!found && name != "")
                            LogHelper.WriteError("No variant with name or Id " + name + " found", "[Finch Grasshopper]");
                    }
                    return foundVariants;
                }
            }

            /// <summary>
            /// Only the cached project list is searched here; nothing is fetched from the network.
            /// </summary>
            private List<Project> FindProject()
            {
                FinchComponent component = Parent as FinchComponent;
                return GrasshopperHelper.FindProjects(component.selectedProject, allProjects);
            }

            /// <summary>
            /// The new worker starts with refresh false, and GetData sets it again before DoWork
            /// runs.
            /// </summary>
            public override WorkerInstance Duplicate()
            {
                return new FinchWorker(Parent);
            }

            /// <summary>
            /// Writes the inputs onto the shared parent fields that DoWork reads, and falls back to
            /// the panel's current project and variant when an input is empty.
            /// </summary>
            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                FinchComponent component = Parent as FinchComponent;
                // Reset first so that an empty Project input does not keep the previous solve's
                // value, and the panel fallback below can apply.
                component.selectedProject = null;
                DA.GetData(Parent.Params.IndexOfInputParam(projectInputName), ref component.selectedProject);
                // We retrieve the project name by a user defined name, a res partial name http://localhost:3000/data/66115a954c616838ebab99a6/overview, or an id
                if(component.selectedProject == null)
                    component.selectedProject = FinchPanelState.Current?.Project?.Id;
                // Variant names are joined with Environment.NewLine after each name, so the inputs
                // A and B become "A", newline, "B", newline; FindVariants splits this string
                // again.
                List<string> variantNames = new List<string>();
                DA.GetDataList(Parent.Params.IndexOfInputParam(variantsInputName), variantNames);
                component.selectedVariants = "";
                foreach (string s in variantNames)
                {
                    component.selectedVariants += s + Environment.NewLine;
                }
                // The panel variant id is used without a trailing newline, so a single id stays a
                // single pattern.
                if(component.selectedVariants == "" && FinchPanelState.Current?.Variant?.Id != null)
                    component.selectedVariants = FinchPanelState.Current?.Variant?.Id;
                // An unconnected Refresh input leaves refresh false.
                DA.GetData(Parent.Params.IndexOfInputParam(refreshInputName), ref refresh);
            }

            public override void SetData(IGH_DataAccess DA)
            {
                // if there are no projects, we cannot do anything
                if (allProjects == null)
                {
                    // we will generate errors in the defined component
                    return;
                }
                // The tree was rebuilt by DoWork; publishing it as a whole keeps the
                // one-branch-per-variant layout.
                FinchComponent parent = Parent as FinchComponent;
                DA.SetDataTree(Parent.Params.IndexOfOutputParam(finchDataName), parent.finchDataPackageTypesOutput);
            }

            /// <summary>
            /// Fills the static cache shared by all instances; a null organization id is passed
            /// through as it is.
            /// </summary>
            protected async Task RefreshProjects()
            {
                allProjects = await SyncHelper.FetchProjects(FinchPanelState.Current?.OrganizationId, RhinoHelper.PluginConfig);
            }

            /// <summary>
            /// Returns a list of FinchDataPackageTypes, one for each of the given variants of the project
            /// </summary>
            private List<FinchDataPackageType> GetDataPackages(Project project, List<Variant> variants)
            {
                // A null project gives an empty list, which makes DoWork produce no output and no
                // downloads.
                List<FinchDataPackageType> dataPackages = new List<FinchDataPackageType>();
                if (project == null)
                    return dataPackages;
                // calls to all projects that are loaded only have limited information, which cannot be used to create a FinchDataPackage
                project = GrasshopperHelper.GetFullProjectData(project.Id);
                // The full project record is fetched once and shared by every package built in
                // this loop.
                foreach (Variant variant in variants)
                {
                    dataPackages.Add(new FinchDataPackageType(new FinchDataPackage(project, variant)));
                }
                return dataPackages;
            }
        }
        /// <summary>
        /// User-facing help text; the branch layout it describes is the one built in DoWork.
        /// </summary>
        protected override string HelpDescription => GrasshopperHelper.BuildHelp(
            Description,
            "<b>Start here</b><br/>" +
            "Every other Finch component takes its Finch Data (FD) input from this one, directly or through another " +
            "component. You must be logged in through the Finch Rhino panel first.<br/><br/>" +
            "<b>Inputs</b><br/>" +
            "All three are optional. Project takes a name or an id; leave it blank to use whatever is selected in the " +
            "Finch Rhino panel. Variants takes a list of names or ids, with * as a wildcard for all of them; leave it " +
            "blank to use the variant loaded in the panel. Refresh Data re-downloads from the server.<br/><br/>" +
            "<b>Output structure</b><br/>" +
            "One branch per variant, {0}, {1} and so on, each holding a single data package. That branch index becomes " +
            "the leading {X} of every path further downstream, which is why unit-level outputs read " +
            "{X;Building;Story;Unit}. Keep that branch structure intact: the upload components match their inputs " +
            "against it.<br/><br/>" +
            "<b>Downloading</b><br/>" +
            "This component does not fetch everything. It looks at which components are wired downstream and downloads " +
            "only the data they need, so connecting a new component can trigger a fresh download. When the server " +
            "reports a change and AutoSync is off, the label reads \"Data outdated!\" until you refresh; " +
            "right-click to toggle AutoSync.");

        protected override System.Drawing.Bitmap Icon => global::Finch.GrasshopperPlugin.GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.finch variant.png");
        /// <summary>
        /// Grasshopper identifies saved instances of the component by this guid, so changing it
        /// breaks loading of existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1f872abb-31f6-4013-9ccb-ff73bde1cdc6");

        /// <summary>
        /// Requests a project reload and cache clear, then schedules a new solve.
        /// </summary>
        private void FinchPanel_VariantLoaded(object sender, EventArgs e)
        {
            doRefresh = true;
            ExpireSolution(true);
        }

        /// <summary>
        /// Set only after DoWork matches at least one variant; it stays null before the first
        /// successful match.
        /// </summary>
        public List<Variant> ActiveVariants { get; private set; }

        /// <summary>
        /// All three inputs are optional, so empty inputs reach GetData, which falls back to the
        /// panel state.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter(projectInputName, "P", "Name or Id of the Project(if left blank uses the selected project from the Finch Rhino Plugin)", GH_ParamAccess.item);
            pManager.AddTextParameter(variantsInputName, "V", "Name of the Variants (* is wildcard, if left blank uses the loaded variant from the Finch Rhino Plugin)", GH_ParamAccess.list);
            pManager.AddBooleanParameter(refreshInputName, "R", "Set to true to re-download the variant data from Finch", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(projectInputName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(variantsInputName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(refreshInputName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Tree access lets the output carry one branch per variant instead of a flat list.
            pManager.AddGenericParameter(finchDataName, "FD", "One data package per variant, one per branch. Feed this to any other Finch component", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Only AutoSync is stored beyond the base state; the caches and selections are rebuilt on
        /// the next solve.
        /// </summary>
        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("AutoSync", autoSync);

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // TryGetBoolean leaves autoSync false when the key is absent.
            reader.TryGetBoolean("AutoSync", ref autoSync);
            return base.Read(reader);
        }

        /// <summary>
        /// Both AutoSync entries share AutoSyncClick, which toggles the value whichever entry was
        /// clicked; the checked state shows the current value.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendObjectNameEx(menu);
            Menu_AppendPreviewItem(menu);
            Menu_AppendEnableItem(menu);
            Menu_AppendBakeItem(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendRuntimeMessages(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            GH_DocumentObject.Menu_AppendItem(menu, "AutoSync: On", AutoSyncClick, true, autoSync);
            GH_DocumentObject.Menu_AppendItem(menu, "AutoSync: Off", AutoSyncClick, true, !autoSync);
            GH_DocumentObject.Menu_AppendSeparator(menu);
            Menu_AppendObjectHelp(menu);
            return true;
        }


        /// <summary>
        /// Turning AutoSync on forces a reload and a re-solve right away; turning it off only
        /// redraws the component.
        /// </summary>
        private void AutoSyncClick(Object sender, EventArgs e)
        {
            this.autoSync = !this.autoSync;
            this.doRefresh = this.autoSync;
            if (this.doRefresh)
                this.ExpireSolution(true);
            else
                this.OnDisplayExpired(true);
        }

        /// <summary>
        /// Only Enabled events matter here; clearing the static cache affects every instance of the
        /// component.
        /// </summary>
        private void DetectEnableDisable(object sender, EventArgs e)
        {
            GH_ObjectChangedEventArgs changedEventArgs = e as GH_ObjectChangedEventArgs;
            if (changedEventArgs != null)
            {
                if (changedEventArgs.Type == GH_ObjectEventType.Enabled)
                {
                    // the enabled state of the component changed, reset the project cache
                    allProjects = null;
                }
            }
            return;
        }

        /// <summary>
        /// Called by the FinchPanel when new data for the current project is available, compares the data to the current project
        /// </summary>
        /// <param name="variantData"></param>
        public async void RefreshData(List<string> variantData)
        {
            // Only incoming paths missing from the current list count; for example, a current
            // [a,b] with an incoming [b] returns early, while an incoming [c] clears the output
            // and the caches and re-solves.
            await this.webSocketHelper.OpenWebSocket();
            int variantDiff = variantData.Except(this.currentVariantDataInfoList).Count();
            if (variantDiff == 0)
                return;
            this.finchDataPackageTypesOutput.Clear();
            // The caches are static, so this also discards data cached by other instances of the
            // component.
            ClearCachedData();
            this.ExpireSolution(true);
        }

        /// <summary>
        /// Clears the cache of variant data and variant data info
        /// </summary>
        public static void ClearCachedData()
        {
            // Both caches are cleared together so a cached data entry is never paired with a
            // manifest that has been dropped.
            variantDatasInfo.Clear();
            variantDatas.Clear();
        }

        /// <summary>
        /// Registered with WebSocketHelper; it has an empty body, so resource change events have no
        /// effect.
        /// </summary>
        public void OnResourceChanged(string resourceType, string resourceId)
        {

        }

        /// <summary>
        /// Registered with WebSocketHelper; socket errors are ignored here.
        /// </summary>
        private void OnError(string code, string message) {}

        private void OnVariantDataUpdated(string variantUuid, string[] datapaths) {
            // Defensive: some broadcast events carry a null or missing `paths` array,
            // and Intersect below would NRE on the whole operation. Log once and
            // bail silently — a missing event must not crash the Grasshopper canvas.
            if (datapaths == null)
            {
                GrasshopperHelper.Debug("WS: Received null datapaths for variant " + variantUuid);
                Logging.CaptureWarningWithContext(
                    "WebSocket message received with null paths array",
                    new Dictionary<string, string> { {"operation", "OnVariantDataUpdated"}, {"component", "FinchComponent"} },
                    new Dictionary<string, object> { {"variant_uuid", variantUuid} }
                );
                return;
            }
            // Events for variants that this component did not match in its last solve are ignored.
            var variant = this.ActiveVariants.Find((Variant v) => v.Id == variantUuid);
            if (variant == null)
                return;
            // Only changes to paths that downstream components requested mark the component
            // outdated or trigger a refresh.
            var affectedVariantData = this.currentVariantDataInfoList.Intersect(datapaths);
            if (affectedVariantData.Count() == 0)
                return;
            if (this.autoSync)
            {
                // autosync will refresh on any data change
                this.doRefresh = true;
                // Grasshopper document changes belong on the UI thread, so the expiry is
                // marshalled through RhinoApp.InvokeOnUiThread.
                RhinoApp.InvokeOnUiThread(new Action(delegate
                {
                    this.ExpireSolution(true);
                }));
            }
            else
            {
                // otherwise set label to indicate when the component needs to be refreshed
                RhinoApp.InvokeOnUiThread(new Action(delegate
                {
                    // The label is set on the UI thread, and OnDisplayExpired redraws the canvas
                    // without re-solving.
                    this.Message = "Data outdated!";
                    this.OnDisplayExpired(true);
                }));
            }
                
        }
        /// <summary>
        /// Registered with WebSocketHelper; both processing callbacks have empty bodies, so those
        /// events change nothing here.
        /// </summary>
        private void OnVariantProcessed(string variantId, bool success) {}
        private void OnVariantProcessing(string variantId) {}
    }
}
