using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;

using Newtonsoft.Json;

using Rhino.Geometry;

using Finch.Api;
using Finch;
using Finch.GrasshopperPlugin;

namespace GrasshopperPlugin.Libraries
{
    /// <summary>
    /// Submits a generate-plan job, polls it to a terminal state and outputs one JSON envelope per
    /// result. State kept per branch in BranchStates means a job is submitted once per false to
    /// true Send edge, and its outputs survive Send going back to false.
    /// </summary>
    public class GeneratePlanComponent : GrasshopperAsyncComponent.GH_AsyncComponent
    {
        private static readonly string boundsName = "Bounds";
        private static readonly string entranceSegmentsName = "Entrance";
        private static readonly string outerSegmentsName = "Outer Walls";
        private static readonly string limitName = "Limit";
        private static readonly string sendName = "Generate";

        private static readonly string planTemplatesOutName = "Plan Templates";

        /// <summary>
        /// Order must match ScopePublic, ScopeUser and ScopeOrg, which index into it to tag each
        /// result's library.
        /// </summary>
        private static readonly string[] ScopeLibraryNames = { "public", "user", "org" };

        private static readonly int PollIntervalMs = 1000;

        private static readonly int MaxConsecutiveErrors = 5;

        /// <summary>
        /// Upper bound on the wait after failed polls in PollUntilTerminal.
        /// </summary>
        private static readonly int MaxBackoffMs = 30000;

        /// <summary>
        /// 30 minutes of wall-clock time, backoff included; polling past it throws.
        /// </summary>
        private static readonly int MaxPollDurationMs = 1000 * 60 * 30;

        /// <summary>
        /// A larger Limit is clamped to this in GetData, with a warning.
        /// </summary>
        private static readonly int MaxLimit = 256;

        /// <summary>Index into ScopeLibraryNames for results from the public library.</summary>
        internal const int ScopePublic = 0;

        /// <summary>Index into ScopeLibraryNames for results from the user's library.</summary>
        internal const int ScopeUser = 1;

        /// <summary>Index into ScopeLibraryNames for results from the org library.</summary>
        internal const int ScopeOrg = 2;

        public const string PipelineHelp = "<b>The generate-plan pipeline</b><br/>Generate Plan submits a job and returns one JSON envelope per result, as a flat list. Every other component in this category takes a <i>single</i> one of those envelopes and decomposes it, so put a List Item between Generate Plan and this component, or graft so each result is solved on its own branch.<br/><br/>Plan Data gives the metadata, Plan Score the scores, Plan Template Geometry the Rhino geometry. Plan Template Geometry then feeds Doors and Plan Objects.<br/><br/>Nothing here reads or writes a variant: there is no Finch Data input and no upload. Results are merged from the Finch public library, your own library and the organization selected in the Finch panel, and each carries a library field saying which it came from. An organisation must be selected in the Finch panel for Generate Plan to run at all.";

        public GeneratePlanComponent() : base("Generate Plan", "Gen Plan", "Submit a generate-plan job to Finch using a closed bounds curve and optional entrance/outer segment classifications, then poll until completion and return the generated plan templates with scores and counts. Results are merged from the Finch public library, the user's library, and the org selected in the Finch panel into a single flat stream; each result's 'library' field identifies its origin.", "Finch", FinchCategories.GeneratePlans.ToString())
        {
            BaseWorker = new GeneratePlanWorker(this);
        }

        public override Guid ComponentGuid => new Guid("E52DA65C-616E-4392-8620-0602EC0E08E8");

        protected override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.plan_library.png");

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(new string[]
        {
            Description,
            "<b>Inputs</b><br/>Bounds takes a single closed planar curve, the outline of the unit to fill. Entrance Segments and Outer Segments are optional lists of segments <i>of that boundary</i>, marking where the entrance and the facade are; classifying them gives the solver far more to work with. Limit is per library and defaults to 16.<br/><br/>Send fires once on the false to true transition. Outputs are kept when it goes back to false, so the results do not vanish as the button resets. The job runs on the Finch servers and takes a while; the component polls until it finishes.<br/><br/><b>Output</b><br/>One JSON envelope per result, as a single flat list, ordered public then user then org and sorted by combined score within each group. Feed one envelope at a time into Plan Data, Plan Score or Plan Template Geometry.<br/><br/>You must be logged in through the Finch Rhino panel, <b>and</b> have an organisation selected there. Without one the component reports \"Select an organisation in the Finch panel to use Generate Plan.\" and submits nothing."
        });

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(boundsName, "B", "Closed planar boundary curve for the unit", GH_ParamAccess.item);
            pManager.AddCurveParameter(entranceSegmentsName, "ES", "Bound segments classified as entrances", GH_ParamAccess.list);
            pManager.AddCurveParameter(outerSegmentsName, "OS", "Bound segments classified as outer (facade) walls", GH_ParamAccess.list);
            pManager.AddIntegerParameter(limitName, "L", "Maximum number of results to return per library (public, user, org). Default 16. Results from all libraries are merged into a single flat output stream, ordered public→user→org and sorted by combined score descending within each library group; each result's 'library' field identifies its origin.", GH_ParamAccess.item);
            pManager.AddBooleanParameter(sendName, "S", "Set to true to submit a job (fires once on the false->true transition; outputs are preserved when set back to false)", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(entranceSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(outerSegmentsName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(limitName)].Optional = true;
            Params.Input[Params.IndexOfInputParam(sendName)].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Single flat list of per-result JSON envelopes. Each envelope includes a
            // 'library' field ('public' | 'user' | 'org') identifying its source library,
            // so consumers can still distinguish origins even though the list is flat.
            pManager.AddTextParameter(planTemplatesOutName, "PT", "Per-result JSON envelope containing the plan template, room counts, scores, and a 'library' field ('public'/'user'/'org') identifying the source library. Emitted as a single flat list.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Captured per-iteration ("branch key") cached state for this component instance.
        /// Grasshopper re-runs a component once per branch combination; without this, SetData
        /// would assign the last solve's outputs to whichever branch happens to run this solve,
        /// leaking one branch's results into every other's.
        /// </summary>
        internal readonly object BranchStatesLock = new object();
        /// <summary>
        /// Keyed by DA.Iteration and guarded by BranchStatesLock. An entry is replaced when its
        /// InputHash no longer matches, and dropped at iteration 0 if its iteration did not run in
        /// the previous solve.
        /// </summary>
        internal readonly Dictionary<int, BranchState> BranchStates = new Dictionary<int, BranchState>();
        /// <summary>
        /// Iterations seen in this solve. At iteration 0 it becomes TouchedLastSolve, which decides
        /// which BranchStates entries survive.
        /// </summary>
        internal HashSet<int> TouchedThisSolve = new HashSet<int>();
        internal HashSet<int> TouchedLastSolve = new HashSet<int>();

        /// <summary>
        /// Cached state of one branch. WasSending turns true once a job is submitted for InputHash
        /// and goes false only when DoWork sees Send false, which blocks resubmission while Send
        /// stays true.
        /// </summary>
        internal class BranchState
        {
            public string InputHash;
            public bool WasSending;
            public string JobId;
            public string Status;
            public double Progress;
            public readonly List<string> Templates = new List<string>();
        }

        private class GeneratePlanWorker : GrasshopperAsyncComponent.WorkerInstance
        {
            // ---- Captured inputs (GetData side) ----
            private Curve boundsInput;

            // Raw edge curves supplied by the caller for the two classification lists.
            // Matched against bound edges in ClassifySegments (on the worker thread).
            private readonly List<Curve> entranceSegmentsInput = new List<Curve>();
            private readonly List<Curve> outerSegmentsInput = new List<Curve>();
            /// <summary>
            /// Default; a zero or negative Limit also falls back to 16 in GetData.
            /// </summary>
            private int limitInput = 16;
            private bool limitClamped;
            private bool send;
            private int iteration;

            // Input hash for the iteration this worker instance was constructed for; the
            // cached template/job-status state lives on the parent Component, keyed by this hash.
            private string inputHash;
            private bool wasSending;

            // Per-branch last-good state captured in GetData and published back to the parent
            // Component's per-iteration cache in DoWork, before Done() fires.
            private string jobId;
            private string status;
            private double progress;

            // ---- Computed (DoWork side) ----
            private readonly List<string> templates = new List<string>();

            // Errors/warnings discovered during DoWork (off-thread); surfaced via
            // SetData on the main thread where AddRuntimeMessage is valid to call.
            private readonly List<(GH_RuntimeMessageLevel level, string message)> workerErrors = new List<(GH_RuntimeMessageLevel, string)>();

            public GeneratePlanWorker(Grasshopper.Kernel.GH_Component parent) : base(parent) { }

            public override GrasshopperAsyncComponent.WorkerInstance Duplicate() => new GeneratePlanWorker(Parent);

            private void AddError(string message, GH_RuntimeMessageLevel level)
            {
                // Off-thread: record for SetData (main thread) to surface via AddRuntimeMessage.
                workerErrors.Add((level, message));
            }

            public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
            {
                iteration = DA.Iteration;
                // Each solve starts with an empty message list; the clamp warning below may be its
                // first entry.
                workerErrors.Clear();

                DA.GetData(boundsName, ref boundsInput);
                entranceSegmentsInput.Clear();
                outerSegmentsInput.Clear();
                DA.GetDataList(entranceSegmentsName, entranceSegmentsInput);
                DA.GetDataList(outerSegmentsName, outerSegmentsInput);
                DA.GetData(limitName, ref limitInput);
                // Example: Limit 0 or -3 becomes 16, and 500 becomes 256 with a warning.
                if (limitInput <= 0) limitInput = 16;
                limitClamped = limitInput > MaxLimit;
                if (limitClamped)
                {
                    limitInput = MaxLimit;
                    AddError($"Limit exceeds maximum of {MaxLimit}, clamping.", GH_RuntimeMessageLevel.Warning);
                }
                DA.GetData(sendName, ref send);

                // Snapshot the last-good cached state for THIS iteration, keyed by input hash.
                inputHash = ComputeInputHash();
                if (Parent is GeneratePlanComponent comp)
                {
                    lock (comp.BranchStatesLock)
                    {
                        // At iteration 0, roll last solve's touched-set into "last solve", start a
                        // fresh one, then drop any cached state whose iteration index wasn't touched
                        // last solve (e.g. a branch that no longer exists).
                        if (iteration == 0)
                        {
                            // This rollover assumes iteration 0 runs first in every solve. An
                            // entry survives only if its iteration ran in the previous solve.
                            comp.TouchedLastSolve = comp.TouchedThisSolve;
                            comp.TouchedThisSolve = new HashSet<int>();
                            List<int> stale = null;
                            foreach (var kv in comp.BranchStates)
                            {
                                if (!comp.TouchedLastSolve.Contains(kv.Key))
                                {
                                    if (stale == null) stale = new List<int>();
                                    stale.Add(kv.Key);
                                }
                            }
                            if (stale != null)
                            {
                                foreach (var key in stale) comp.BranchStates.Remove(key);
                            }
                        }
                        // Record this iteration as used before the worker thread starts.
                        comp.TouchedThisSolve.Add(iteration);
                        // Changed inputs discard the old job, status and templates and reset
                        // WasSending.
                        if (!comp.BranchStates.TryGetValue(iteration, out BranchState state) || state.InputHash != inputHash)
                        {
                            // New input for this branch: start from a clean slate. WasSending
                            // is only set to true in DoWork once a job has been submitted.
                            state = new BranchState { InputHash = inputHash };
                            comp.BranchStates[iteration] = state;
                        }
                        // Copied under the lock. The worker thread uses these copies and writes
                        // back only through PublishToCache.
                        jobId = state.JobId;
                        status = state.Status;
                        progress = state.Progress;
                        templates.Clear();
                        templates.AddRange(state.Templates);
                    }
                }
            }

            /// <summary>
            /// Deterministic hash of every input this worker was constructed for, used to
            /// tell whether a given branch's cached job/templates are still valid. Limit
            /// is included so that changing it submits a fresh job.
            /// </summary>
            private string ComputeInputHash()
            {
                var sb = new System.Text.StringBuilder();
                // Only the polyline form of Bounds is hashed. Bounds without one add nothing here,
                // and BuildRequest rejects them.
                if (boundsInput != null && boundsInput.TryGetPolyline(out var boundsPoly))
                {
                    foreach (var pt in boundsPoly) sb.Append(pt.X).Append(',').Append(pt.Y).Append(',').Append(pt.Z).Append(';');
                }
                // Separators keep segments in one list from hashing the same as segments in the
                // other.
                sb.Append('|');
                AppendCurves(entranceSegmentsInput, sb);
                sb.Append('|');
                AppendCurves(outerSegmentsInput, sb);
                sb.Append('|').Append(limitInput);
                return sb.ToString();
            }

            // ---- Core: build request, kick job, poll, parse results  (worker thread) ----
            public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
            {
                var parent = Parent as GeneratePlanComponent;

                if (CancellationToken.IsCancellationRequested) { Done("GeneratePlan: cancelled"); return; }

                // Read whether this branch has already submitted a job for its current inputs;
                // releasing the send input resets it so the next false->true transition submits again.
                lock (parent.BranchStatesLock)
                {
                    // The indexer relies on GetData having created this iteration's entry under
                    // the same lock before DoWork runs.
                    var state = parent.BranchStates[iteration];
                    wasSending = state.WasSending;
                    // Releasing Send clears the flag, so the next false to true edge submits
                    // again.
                    if (!send) state.WasSending = false;
                }

                // Submits only on the rising edge. While Send stays true, later solves output the
                // templates copied from the cache in GetData.
                if (send && !wasSending)
                {
                    // Generate Plan requires an organisation selected in the Finch panel.
                    var panelOrgId = FinchPanelState.Current?.OrganizationId;
                    // Checked before BuildRequest so nothing is submitted without an organisation.
                    if (string.IsNullOrEmpty(panelOrgId))
                    {
                        AddError("Select an organisation in the Finch panel to use Generate Plan.", GH_RuntimeMessageLevel.Error);
                        Done("GeneratePlan: no organisation selected");
                        return;
                    }

                    try
                    {
                        var request = BuildRequest(panelOrgId);
                        // BuildRequest has already queued the reason through AddError.
                        if (request == null) { Done("GeneratePlan: invalid input"); return; }

                        if (!CancellationToken.IsCancellationRequested) parent?.UpdateMessage("Submitting job...");

                        LogHelper.LoadConfigIfNeeded();
                        if (LogHelper.isDebug) GrasshopperHelper.Debug("GeneratePlan request: " + JsonConvert.SerializeObject(request, Formatting.None, HttpRequestHelper.IgnoreNullSettings));

                        var startTask = SyncHelper.StartGeneratePlan(request, RhinoHelper.PluginConfig);
                        // The wait honours cancellation, and GetResult rethrows the task's own
                        // exception rather than an AggregateException.
                        startTask.Wait(CancellationToken);
                        GeneratePlanJob job = startTask.GetAwaiter().GetResult();
                        GrasshopperHelper.Debug($"GeneratePlan submitted, jobId={job?.Id} status={job?.Status}");

                        if (string.IsNullOrEmpty(job?.Id))
                        {
                            AddError("Backend did not return a job id.", GH_RuntimeMessageLevel.Error);
                            Done("GeneratePlan: no jobId");
                            return;
                        }

                        // Mark the branch as sent as soon as the job is submitted, so a poll that
                        // later fails or is cancelled does not cause a second submission.
                        lock (parent.BranchStatesLock)
                        {
                            // Flags the entry only if it still belongs to these inputs; a later
                            // solve with other inputs may have replaced it.
                            if (parent.BranchStates.TryGetValue(iteration, out var state) && state.InputHash == inputHash)
                            {
                                state.WasSending = true;
                            }
                        }
                        jobId = job.Id;
                        status = job.Status;

                        if (!CancellationToken.IsCancellationRequested) parent?.UpdateMessage("Polling job...");
                        var finalJob = PollUntilTerminal(jobId, ReportProgress);
                        if (finalJob == null) { Done("GeneratePlan: cancelled"); return; }

                        status = finalJob.Status;
                        progress = finalJob.Progress;

                        // Progress at 1 or more counts as success unless the status is "failed",
                        // matching the exit test in PollUntilTerminal.
                        bool succeeded = finalJob.Status == "succeeded"
                                         || (finalJob.Progress >= 1.0 && finalJob.Status != "failed");
                        if (succeeded)
                        {
                            if (!CancellationToken.IsCancellationRequested) parent?.UpdateMessage("Fetching results...");
                            FetchAndPopulateResults(jobId, panelOrgId, ReportProgress);
                        }
                        else
                        {
                            AddError($"Generate plan job ended with status '{finalJob.Status}'", GH_RuntimeMessageLevel.Warning);
                        }

                        // Publish terminal state and last-good templates to this instance's cache.
                        PublishToCache(parent);
                    }
                    catch (OperationCanceledException)
                    {
                        GrasshopperHelper.Debug("GeneratePlan: cancelled");
                        Done("GeneratePlan: cancelled");
                        return;
                    }
                    catch (Exception ex)
                    {
                        AddError(ex.ToString(), GH_RuntimeMessageLevel.Error);
                        GrasshopperHelper.WriteError("GeneratePlan error: " + ex);
                        Logging.CaptureException(ex);
                    }

                    // status is the last job status seen, or null if the failure came before
                    // submission.
                    Done($"GeneratePlan: {status ?? "done"}");
                }
                else
                {
                    // "already submitted" means this edge was already used; SetData outputs the
                    // cached templates.
                    Done(send ? "GeneratePlan: already submitted" : "GeneratePlan: not sent");
                }
            }

            private void PublishToCache(GeneratePlanComponent parent)
            {
                if (parent == null) return;
                lock (parent.BranchStatesLock)
                {
                    // A cancelled run leaves the cache untouched.
                    if (CancellationToken.IsCancellationRequested) return;
                    if (!parent.BranchStates.TryGetValue(iteration, out var state) || state.InputHash != inputHash)
                    {
                        // Superseded: another worker instance (same iteration, different inputs)
                        // has already claimed this slot, or the entry was evicted. Don't clobber it.
                        return;
                    }
                    state.JobId = jobId;
                    state.Status = status;
                    state.Progress = progress;
                    state.Templates.Clear();
                    state.Templates.AddRange(templates);
                }
            }

            /// <summary>
            /// Runs on the main thread, where AddRuntimeMessage may be called; messages queued in
            /// GetData and DoWork surface here.
            /// </summary>
            public override void SetData(IGH_DataAccess DA)
            {
                if (Parent is GeneratePlanComponent comp)
                {
                    foreach (var (level, message) in workerErrors)
                        comp.AddRuntimeMessage(level, message);
                }

                // Holds either fresh results or the cache copy from GetData, which is why outputs
                // persist after Send goes false.
                DA.SetDataList(planTemplatesOutName, templates);
            }

            // ---- helpers ----

            /// <summary>
            /// Builds the generate-plan request from captured GetData inputs. The org to run
            /// under comes from the Finch panel via <paramref name="panelOrgId"/>, resolved by
            /// the caller before this is invoked.
            /// </summary>
            private Finch.Api.GeneratePlan BuildRequest(string panelOrgId)
            {
                if (boundsInput == null)
                {
                    AddError("Bounds curve is required", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                Polyline boundsPolygon = ToPolyline(boundsInput);
                // Count includes the repeated closing point, so a closed triangle has 4 points.
                // Fewer than 3 is rejected before IsClosed is checked.
                if (boundsPolygon == null || boundsPolygon.Count < 3)
                {
                    AddError("Bounds must be a closed polyline", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                if (!boundsPolygon.IsClosed)
                {
                    AddError("Bounds polyline must be closed", GH_RuntimeMessageLevel.Error);
                    return null;
                }

                // Bounds are sent clockwise. Reversing before ClassifySegments makes the segments
                // follow the order that is sent.
                if (IsCounterClockwise(boundsPolygon))
                {
                    boundsPolygon = ReversePolyline(boundsPolygon);
                }

                Finch.Api.Geometry.Polygon bounds = new Finch.Api.Geometry.Polygon((Finch.Api.Geometry.Polyline)Finch.GeometryHelper.ToFinchGeometry(boundsPolygon));
                Finch.Api.AdjacentSegment[] adjacentSegments = ClassifySegments(boundsPolygon);

                Finch.Api.GeneratePlan request = new Finch.Api.GeneratePlan
                {
                    Params = new GeneratePlanParams
                    {
                        Bounds = bounds,
                        AdjacentSegments = adjacentSegments,
                    }
                };

                // DoWork only calls this with a non-empty id, so the org is set on every request
                // it sends.
                if (!string.IsNullOrEmpty(panelOrgId)) request.OrgId = panelOrgId;

                return request;
            }

            /// <summary>
            /// Poll get plan job until terminal or cancelled.
            /// </summary>
            private Finch.Api.GeneratePlanJob PollUntilTerminal(string jobId, Action<string, double> ReportProgress)
            {
                var parent = Parent as GeneratePlanComponent;
                int consecutiveErrors = 0;
                int pollCount = 0;
                var startTime = DateTime.UtcNow;
                while (true)
                {
                    // Cancellation and a Locked component both end polling; both are checked again
                    // after each wait.
                    CancellationToken.ThrowIfCancellationRequested();
                    if (parent?.Locked == true) throw new OperationCanceledException();
                    if ((DateTime.UtcNow - startTime).TotalMilliseconds > MaxPollDurationMs)
                        throw new Exception($"Polling job {jobId} exceeded maximum duration of {MaxPollDurationMs / 1000 / 60} minutes");
        
                    GeneratePlanJob job = null;
                    try
                    {
                        var jobTask = SyncHelper.GetGeneratePlanJob(jobId, RhinoHelper.PluginConfig);
                        jobTask.Wait(CancellationToken);
                        job = jobTask.GetAwaiter().GetResult();
        
                        // Only reset on successful poll
                        consecutiveErrors = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // Always rethrow cancellation immediately
                    }
                    catch (Exception ex)
                    {
                        // Failed polls are retried; only MaxConsecutiveErrors failures in a row
                        // end polling.
                        consecutiveErrors++;
                        GrasshopperHelper.Debug($"GeneratePlan poll #{pollCount} failed: {ex.Message} (consecutive errors: {consecutiveErrors})");
                        if (consecutiveErrors >= MaxConsecutiveErrors)
                        {
                            throw new Exception($"Polling job {jobId} failed {consecutiveErrors} times in a row: {ex.Message}", ex);
                        }
                    }
                    // Counts attempts, failed or not; the failure log above shows the count before
                    // this increment.
                    pollCount++;
        
                    if (job != null)
                    {
                        if (!CancellationToken.IsCancellationRequested)
                        {
                            var msg = $"{job.Status} {job.Progress:P0}";
                            parent?.UpdateMessage(msg);
                        }
                        GrasshopperHelper.Debug($"GeneratePlan poll #{pollCount}: jobId={jobId} status={job.Status} progress={job.Progress}");
        
                        // Full progress counts as finished even if the job is not marked terminal.
                        if (job.IsTerminal || job.Progress >= 1.0)
                        {
                            return job;
                        }
                    }
        
                    // After a failed poll the wait is 1 s times 2^errors, with the exponent capped
                    // at 5 and the wait at MaxBackoffMs. Example: 1 error waits 2 s, 3 wait 8 s,
                    // and 5 or more wait 30 s. A successful poll of an unfinished job waits
                    // PollIntervalMs.
                    int delayMs = job == null ? Math.Min(PollIntervalMs * Math.Min(1 << Math.Min(consecutiveErrors, 5), MaxBackoffMs / PollIntervalMs), MaxBackoffMs) : PollIntervalMs;
                    // WaitOne returns true only when cancellation is signalled, which cuts the
                    // wait short.
                    if (CancellationToken.WaitHandle.WaitOne(delayMs))
                        CancellationToken.ThrowIfCancellationRequested();
                    
                    if (parent?.Locked == true) throw new OperationCanceledException();
                }
            }

            /// <summary>
            /// Fetch plan templates for the finished job across all three libraries (public,
            /// user, org) in one call and output each result as its own JSON envelope, in a
            /// single flat list, ordered public→user→org and sorted by combined score.
            /// Captured GetData inputs already clamped limitInput to [1, MaxLimit]; this passes
            /// it through unchanged.
            /// </summary>
            private void FetchAndPopulateResults(string jobId, string panelOrgId, Action<string, double> ReportProgress)
            {
                var parent = Parent as GeneratePlanComponent;
                if (parent?.Locked == true) throw new OperationCanceledException();
                var getTask = SyncHelper.GetGeneratePlanResultsMultiScope(jobId, RhinoHelper.PluginConfig, limitInput, panelOrgId, CancellationToken);
                getTask.Wait(CancellationToken);
                // A null response is handled as empty result lists.
                MultiScopeGeneratePlanResults multiResults = getTask.GetAwaiter().GetResult() ?? new MultiScopeGeneratePlanResults();

                // Flatten per-library lists into one sequence, preserving public→user→org
                // group order. Remember which library each result came from so its JSON
                // envelope can be tagged below.
                var combined = new List<Finch.Api.GeneratePlanResult>(multiResults.Public.Count + multiResults.User.Count + multiResults.Org.Count);
                // librarySource[i] is the scope index of combined[i]; the two lists stay
                // index-aligned.
                var librarySource = new List<int>(combined.Capacity);
                foreach (var r in multiResults.Public) { combined.Add(r); librarySource.Add(ScopePublic); }
                foreach (var r in multiResults.User) { combined.Add(r); librarySource.Add(ScopeUser); }
                foreach (var r in multiResults.Org) { combined.Add(r); librarySource.Add(ScopeOrg); }

                // Start the single-result GET for every item at once so they run in parallel.
                // Results that already carry their template skip the call.
                var detailTasks = combined.Select(listed =>
                    listed?.PlanTemplate != null || string.IsNullOrEmpty(listed?.Id)
                        ? System.Threading.Tasks.Task.FromResult(listed)
                        : SyncHelper.GetGeneratePlanResult(jobId, listed.Id, RhinoHelper.PluginConfig, CancellationToken)).ToArray();

                var serializerSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                    NullValueHandling = NullValueHandling.Ignore,
                };

                var outputList = new List<string>(combined.Count);
                var count = combined.Count;
                for (int i = 0; i < count; i++)
                {
                    if (CancellationToken.IsCancellationRequested || parent?.Locked == true) throw new OperationCanceledException();
                    Finch.Api.GeneratePlanResult result;
                    try
                    {
                        detailTasks[i].Wait(CancellationToken);
                        // A null detail response falls back to the listed entry.
                        result = detailTasks[i].GetAwaiter().GetResult() ?? combined[i];
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failed detail fetch downgrades to the listed result with a warning and
                        // does not stop the other results.
                        Logging.CaptureException(ex);
                        AddError("Detail fetch failed for result " + combined[i]?.Id + ": " + ex.Message + " — using abridged result.", GH_RuntimeMessageLevel.Warning);
                        result = combined[i];
                    }
                    // Null entries are dropped, so the output can be shorter than combined;
                    // progress still counts them.
                    if (result == null) continue;

                    // Tag before serialization so the envelope's JSON object carries its library.
                    result.Library = ScopeLibraryNames[librarySource[i]];
                    string json = JsonConvert.SerializeObject(result, serializerSettings);

                    outputList.Add(json);
                    if (count > 0 && !CancellationToken.IsCancellationRequested)
                        ReportProgress(Id, (double)(i + 1) / (double)count);
                }

                // Update member output collection (do not call DA.*).
                templates.Clear();
                // Replaced only after the loop finishes. A cancellation inside it leaves the
                // previous templates in place.
                templates.AddRange(outputList);
            }

            /// <summary>
            /// Converts a curve to a polyline when possible.
            /// </summary>
            private static Polyline ToPolyline(Curve curve)
            {
                if (curve.TryGetPolyline(out var polyline))
                {
                    return polyline;
                }
                return null;
            }

            /// <summary>
            /// Checks if polyline is counterclockwise using shoelace formula.
            /// </summary>
            private static bool IsCounterClockwise(Polyline polyline)
            {
                // Shoelace sum over X and Y only. The repeated closing point makes the loop cover
                // every edge, and a positive sum means counterclockwise with Y up. Example: square
                // (0,0),(1,0),(1,1),(0,1),(0,0) sums to 2.
                double sum = 0.0;
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    var p0 = polyline[i];
                    var p1 = polyline[i + 1];
                    sum += (p0.X * p1.Y - p1.X * p0.Y);
                }
                return sum > 0;
            }

            /// <summary>
            /// Reverses polyline point order.
            /// </summary>
            private static Polyline ReversePolyline(Polyline polyline)
            {
                // Works on a copy, so the caller's polyline keeps its order.
                var reversed = new Polyline(polyline);
                reversed.Reverse();
                return reversed;
            }

            /// <summary>
            /// Classifies each edge of the closed bounds polyline using the entrance and
            /// outer curves supplied on the Entrance/Outer Walls inputs. Each supplied line
            /// is projected onto every bound edge; the resulting sub-intervals are merged
            /// with the unclaimed remainder as Simple, and each piece is emitted as its own
            /// AdjacentSegment, cut where its kind changes.
            /// </summary>
            private Finch.Api.AdjacentSegment[] ClassifySegments(Polyline boundsPolyline)
            {
                var result = new List<Finch.Api.AdjacentSegment>();

                // One Line per supplied segment, tagged with the classification it arrived under.
                var classified = new List<(Line line, SegmentClassification kind)>();

                int entranceCurveCount = CollectClassified(entranceSegmentsInput, SegmentClassification.Entrance, classified);
                int outerCurveCount = CollectClassified(outerSegmentsInput, SegmentClassification.Outer, classified);

                GrasshopperHelper.Debug($"GeneratePlan: classifying {boundsPolyline.Count - 1} bound edges with {entranceCurveCount} entrance curves and {outerCurveCount} outer curves");

                // The 0.001 floor also applies when there is no active document.
                double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                tol = Math.Max(tol, 0.001);
                // Example: a tolerance of 0.01 gives 0.1. TryProjectClassifierOntoEdge raises the
                // distance it uses to at least CollinearityToleranceMm.
                double overlapSnap = tol * CollinearityToleranceMm;

                int entranceSegmentCount = 0;
                int outerSegmentCount = 0;
                int simpleSegmentCount = 0;

                // Count - 1 edges, because the closing point repeats the first.
                for (int i = 0; i < boundsPolyline.Count - 1; i++)
                {
                    Point3d edgeStart = boundsPolyline[i];
                    Point3d edgeEnd = boundsPolyline[i + 1];
                    Line edgeLine = new Line(edgeStart, edgeEnd);
                    double edgeLength = edgeLine.Length;

                    var localIntervals = new List<(double t0, double t1, SegmentClassification kind)>();

                    foreach (var (classifyLine, classification) in classified)
                    {
                        if (TryProjectClassifierOntoEdge(classifyLine, edgeStart, edgeEnd, overlapSnap, out double t0, out double t1))
                            localIntervals.Add((t0, t1, classification));
                    }

                    if (localIntervals.Count == 0)
                    {
                        // Whole edge simple (no classified overlap on this edge).
                        localIntervals.Add((0.0, 1.0, SegmentClassification.Simple));
                    }
                    else
                    {
                        // endSnap is one model unit in edge parameter space, and interval ends
                        // within it of an edge end are pushed to that end. Example: on a 200-unit
                        // edge endSnap is 0.005, so an interval starting at 0.004 starts at 0.
                        double endSnap = edgeLength > Rhino.RhinoMath.ZeroTolerance ? 1.0 / edgeLength : 0;
                        for (int k = 0; k < localIntervals.Count; k++)
                        {
                            double u0 = localIntervals[k].t0, u1 = localIntervals[k].t1;
                            if (u0 < endSnap) u0 = 0.0;
                            if (u1 > 1.0 - endSnap) u1 = 1.0;
                            localIntervals[k] = (u0, u1, localIntervals[k].kind);
                        }

                        // Every interval end, plus 0 and 1, becomes a cut. Cuts within
                        // CutPointEpsilon of the previous one are merged, so no piece has zero
                        // length.
                        var cuts = new List<double> { 0.0, 1.0 };
                        foreach (var (u0, u1, _) in localIntervals) { cuts.Add(u0); cuts.Add(u1); }
                        cuts.Sort();
                        var uniqueCuts = new List<double>();
                        foreach (var c in cuts)
                            if (uniqueCuts.Count == 0 || c - uniqueCuts[uniqueCuts.Count - 1] > CutPointEpsilon)
                                uniqueCuts.Add(c);

                        var merged = new List<(double t0, double t1, SegmentClassification kind)>();
                        for (int k = 0; k + 1 < uniqueCuts.Count; k++)
                        {
                            // Each piece takes the kind found at its midpoint, and neighbouring
                            // pieces of the same kind are joined.
                            double mid = (uniqueCuts[k] + uniqueCuts[k + 1]) * 0.5;
                            SegmentClassification kindAt = KindAtParam(mid, localIntervals);
                            if (merged.Count > 0 && merged[merged.Count - 1].kind == kindAt)
                                merged[merged.Count - 1] = (merged[merged.Count - 1].t0, uniqueCuts[k + 1], kindAt);
                            else
                                merged.Add((uniqueCuts[k], uniqueCuts[k + 1], kindAt));
                        }

                        // Pieces shorter than MinSliverLength are absorbed into a neighbour.
                        for (int k = 0; k < merged.Count;)
                        {
                            // MinSliverLength is in model units. A short piece joins the piece
                            // before it and takes that piece's kind.
                            if ((merged[k].t1 - merged[k].t0) * edgeLength >= MinSliverLength) { k++; continue; }
                            if (k > 0)
                            {
                                merged[k - 1] = (merged[k - 1].t0, merged[k].t1, merged[k - 1].kind);
                                merged.RemoveAt(k);
                                // the pieces on both sides of the sliver may be of one kind: join them again
                                if (k < merged.Count && merged[k].kind == merged[k - 1].kind)
                                {
                                    merged[k - 1] = (merged[k - 1].t0, merged[k].t1, merged[k - 1].kind);
                                    merged.RemoveAt(k);
                                }
                                k--;
                            }
                            else if (merged.Count > 1)
                            {
                                // A short first piece takes the kind of the piece after it. A lone
                                // piece is kept however short it is.
                                merged[k + 1] = (merged[k].t0, merged[k + 1].t1, merged[k + 1].kind);
                                merged.RemoveAt(k);
                                k--;
                            }
                            k++;
                        }
                        localIntervals = merged;
                    }

                    foreach (var (u0, u1, kind) in localIntervals)
                    {
                        Point3d a = edgeLine.PointAt(u0);
                        Point3d b = edgeLine.PointAt(u1);
                        result.Add(MakeSegment(a, b, kind));

                        if (kind == SegmentClassification.Entrance) entranceSegmentCount++;
                        else if (kind == SegmentClassification.Outer) outerSegmentCount++;
                        else simpleSegmentCount++;
                    }

                    GrasshopperHelper.Debug($"GeneratePlan: edge[{i}] ({edgeStart.X:F1},{edgeStart.Y:F1})->({edgeEnd.X:F1},{edgeEnd.Y:F1}) -> {localIntervals.Count} segment(s)");
                }

                GrasshopperHelper.Debug($"GeneratePlan: edges={boundsPolyline.Count - 1} -> segments={result.Count} (entrance={entranceSegmentCount}, outer={outerSegmentCount}, simple={simpleSegmentCount})");
                if (entranceCurveCount > 0 && entranceSegmentCount == 0)
                    AddError($"{entranceCurveCount} entrance curve(s) supplied but none matched a bound edge — entrance hint NOT sent. Check the curve lies along a boundary edge.", GH_RuntimeMessageLevel.Warning);
                if (outerCurveCount > 0 && outerSegmentCount == 0)
                    AddError($"{outerCurveCount} outer curve(s) supplied but none matched a bound edge — outer hint NOT sent.", GH_RuntimeMessageLevel.Warning);
                return result.ToArray();
            }

            private enum SegmentClassification { Simple, Entrance, Outer }

            /// <summary>
            /// Example: a 4-unit classifier on a 10-unit edge must overlap it by at least 2 units.
            /// </summary>
            const double MinOverlapFraction = 0.5;
            const double CutPointEpsilon = 1e-9;
            const double MinSliverLength = 1.0;
            /// <summary>
            /// Used as the minimum endpoint distance in TryProjectClassifierOntoEdge and as the
            /// multiplier for overlapSnap.
            /// </summary>
            const double CollinearityToleranceMm = 10.0;

            /// <summary>
            /// Splits a curve into straight lines: the segments of its polyline form when it
            /// has one, otherwise a single line from its start to its end point.
            /// </summary>
            private static IEnumerable<Line> CurveToLines(Curve curve)
            {
                // Curves without a polyline form, and polylines with fewer than two points, reduce
                // to their start-to-end chord.
                if (curve.TryGetPolyline(out var poly) && poly.Count >= 2)
                    return poly.GetSegments();
                return new[] { new Line(curve.PointAtStart, curve.PointAtEnd) };
            }

            /// <summary>Returns the class at edge parameter <paramref name="t"/>:
            /// Entrance > Outer > Simple.</summary>
            private static SegmentClassification KindAtParam(
                double t,
                List<(double t0, double t1, SegmentClassification kind)> intervals)
            {
                bool outer = false;
                foreach (var iv in intervals)
                {
                    // Interval ends are inclusive.
                    if (t < iv.t0 || t > iv.t1) continue;
                    // Entrance wins over Outer where both cover t, and Outer wins over Simple.
                    if (iv.kind == SegmentClassification.Entrance) return SegmentClassification.Entrance;
                    if (iv.kind == SegmentClassification.Outer) outer = true;
                }
                return outer ? SegmentClassification.Outer : SegmentClassification.Simple;
            }

            private static Finch.Api.AdjacentSegment MakeSegment(Point3d a, Point3d b, SegmentClassification kind)
            {
                double[] p0 = new double[] { a.X, a.Y, a.Z };
                double[] p1 = new double[] { b.X, b.Y, b.Z };
                switch (kind)
                {
                    case SegmentClassification.Entrance: return Finch.Api.AdjacentSegment.Entrance(p0, p1);
                    case SegmentClassification.Outer: return Finch.Api.AdjacentSegment.Outer(p0, p1);
                    default: return Finch.Api.AdjacentSegment.Simple(p0, p1);
                }
            }

            /// <summary>
            /// Projects one classifier line onto an edge's own parameter space (0..1,
            /// clamped — the classifier may stick out past either endpoint and is then
            /// trimmed to the edge itself).
            /// </summary>
            private static bool TryProjectClassifierOntoEdge(Line classifier, Point3d a, Point3d b, double tol, out double t0, out double t1)
            {
                t0 = t1 = 0;

                Line edgeLine = new Line(a, b);
                double edgeLength = edgeLine.Length;
                // A zero-length edge cannot carry a classification.
                if (edgeLength < Rhino.RhinoMath.ZeroTolerance) return false;

                Vector3d d0 = edgeLine.Direction / edgeLength;

                // Both classifier endpoints must lie within the tolerance of the edge, the
                // directions must be (anti-)parallel, and the overlap must cover a minimum
                // fraction of the shorter of the two lines.
                double maxDistance = Math.Max(tol, CollinearityToleranceMm);
                // false measures to the infinite line, so endpoints past the edge still pass; the
                // overlap is clipped to the edge below.
                if (edgeLine.DistanceTo(classifier.From, false) > maxDistance) return false;
                if (edgeLine.DistanceTo(classifier.To, false) > maxDistance) return false;

                Vector3d d1 = classifier.To - classifier.From;
                double d1len = d1.Length;
                if (d1len < Rhino.RhinoMath.ZeroTolerance) return false;
                Vector3d u1 = d1 / d1len;

                // Parallel and anti-parallel classifier lines are both accepted; t0/t1 are
                // computed in edge space, so the classifier's orientation does not matter.
                double sinAngle = Math.Abs(d0.X * u1.Y - d0.Y * u1.X);
                // Allows sin up to 0.02 (about 1.1 degrees), or tol/edgeLength when that is
                // larger. Example: tol 10 on a 100-unit edge allows 0.1.
                if (sinAngle > Math.Max(0.02, tol / edgeLength)) return false;

                // Dotting with the unit direction and dividing by the edge length gives 0 at a and
                // 1 at b. Values are clamped to [0,1] below.
                double tA = (classifier.From - a) * d0 / edgeLength;
                double tB = (classifier.To - a) * d0 / edgeLength;
                double lo = Math.Max(0.0, Math.Min(tA, tB));
                double hi = Math.Min(1.0, Math.Max(tA, tB));
                double overlapLength = (hi - lo) * edgeLength;
                if (overlapLength <= 0) return false;
                double denom = Math.Min(edgeLength, d1len);
                if (overlapLength < MinOverlapFraction * denom) return false;

                t0 = lo;
                t1 = hi;
                return true;
            }

            /// <summary>
            /// Feeds ComputeInputHash. Null curves are skipped and leave the hash unchanged.
            /// </summary>
            internal static void AppendCurves(List<Curve> curves, System.Text.StringBuilder sb)
            {
                foreach (var curve in curves)
                {
                    if (curve == null) continue;
                    foreach (var line in CurveToLines(curve))
                        sb.Append(line.FromX).Append(',').Append(line.FromY).Append(',').Append(line.FromZ)
                          .Append('-')
                          .Append(line.ToX).Append(',').Append(line.ToY).Append(',').Append(line.ToZ).Append(';');
                }
            }

            /// <summary>
            /// Collects the supplied classifier curves (entrance or outer) as Lines tagged
            /// with <paramref name="kind"/> and returns the number of non-null curves.
            /// </summary>
            private static int CollectClassified(List<Curve> curves, SegmentClassification kind, List<(Line line, SegmentClassification kind)> into)
            {
                int count = 0;
                foreach (var curve in curves)
                {
                    if (curve == null) continue;
                    foreach (var line in CurveToLines(curve))
                        into.Add((line, kind));
                    // Counts curves, not lines: a three-segment polyline counts once, matching the
                    // "curve(s)" warnings in ClassifySegments.
                    count++;
                }
                return count;
            }
        }
    }
}
