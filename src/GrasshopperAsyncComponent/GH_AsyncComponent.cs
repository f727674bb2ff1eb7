using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;

namespace GrasshopperAsyncComponent
{
    /// <summary>
    /// A component whose work runs off the UI thread. Each solve iteration hands its inputs to a copy of BaseWorker,
    /// the copies run DoWork on tasks, and once every copy has called Done the component solves again and each copy sets its outputs.
    /// </summary>
    public abstract class GH_AsyncComponent : GH_Component
    {
        private readonly List<WorkerInstance> workers = new List<WorkerInstance>();
        private readonly HashSet<WorkerInstance> finished = new HashSet<WorkerInstance>();
        private readonly List<Task> tasks = new List<Task>();
        private readonly Dictionary<string, double> progress = new Dictionary<string, double>();
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        private Task lastRun = Task.CompletedTask;
        private int run;
        private bool settingData;
        private int setDataIndex;

        protected GH_AsyncComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public WorkerInstance BaseWorker { get; set; }

        /// <summary>
        /// Errors found while working, shown as runtime messages on the next solve.
        /// </summary>
        public List<(string, GH_RuntimeMessageLevel)> Errors { get; } = new List<(string, GH_RuntimeMessageLevel)>();

        /// <summary>
        /// The backend actions sent by the current run, with their weights.
        /// </summary>
        public Dictionary<string, int> ActionIdStatus { get; } = new Dictionary<string, int>();

        public void AddError(string message, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Error)
        {
            lock (Errors)
            {
                Errors.Add((message, level));
            }
        }

        public void RegisterActionId(string actionId, int weight = 1)
        {
            lock (ActionIdStatus)
            {
                ActionIdStatus[actionId] = weight;
            }
        }

        public void UpdateMessage(string message)
        {
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                Message = message;
                OnDisplayExpired(true);
            }));
        }

        protected override void BeforeSolveInstance()
        {
            lock (Errors)
            {
                foreach (var (message, level) in Errors)
                {
                    AddRuntimeMessage(level, message);
                }
                Errors.Clear();
            }
            if (settingData)
            {
                return;
            }
            lock (workers)
            {
                cancellation.Cancel();
                cancellation = new CancellationTokenSource();
                run++;
                workers.Clear();
                finished.Clear();
            }
            tasks.Clear();
            lock (progress)
            {
                progress.Clear();
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (settingData)
            {
                if (setDataIndex < workers.Count)
                {
                    workers[setDataIndex++].SetData(DA);
                }
                return;
            }
            if (BaseWorker == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Worker class not provided.");
                return;
            }
            WorkerInstance worker = BaseWorker.Duplicate();
            worker.Id = "Worker-" + DA.Iteration;
            worker.CancellationToken = cancellation.Token;
            worker.GetData(DA, Params);
            int thisRun = run;
            lock (workers)
            {
                workers.Add(worker);
            }
            tasks.Add(new Task(() => Work(worker, thisRun)));
        }

        protected override void AfterSolveInstance()
        {
            if (settingData)
            {
                settingData = false;
                setDataIndex = 0;
                Message = "Done";
                return;
            }
            // a run's workers start once those of the runs before it have finished, so that none of them writes over its results
            Task[] runTasks = tasks.ToArray();
            lastRun = lastRun.ContinueWith(previous =>
            {
                foreach (Task task in runTasks)
                {
                    task.Start();
                }
                Task.WaitAll(runTasks);
            });
        }

        private void Work(WorkerInstance worker, int thisRun)
        {
            try
            {
                worker.DoWork((id, value) => ReportProgress(id, value, thisRun), message => Done(worker, thisRun));
            }
            catch (Exception e)
            {
                // a worker that throws has finished too: its error shows on the solve that follows
                AddError(e.GetBaseException().Message);
                Done(worker, thisRun);
            }
        }

        // the progress of a run that is no longer the current one is dropped
        private void ReportProgress(string id, double value, int thisRun)
        {
            double average;
            lock (progress)
            {
                if (thisRun != run)
                {
                    return;
                }
                progress[id] = value;
                average = progress.Values.Sum() / Math.Max(workers.Count, 1);
            }
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (thisRun == run)
                {
                    Message = average.ToString("P0");
                    OnDisplayExpired(true);
                }
            }));
        }

        private void Done(WorkerInstance worker, int thisRun)
        {
            lock (workers)
            {
                if (thisRun != run || !finished.Add(worker) || finished.Count < workers.Count)
                {
                    return;
                }
            }
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (thisRun != run)
                {
                    return;
                }
                settingData = true;
                ExpireSolution(true);
            }));
        }
    }
}
