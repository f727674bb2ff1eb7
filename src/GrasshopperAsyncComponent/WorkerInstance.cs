using System;
using System.Threading;
using Grasshopper.Kernel;

namespace GrasshopperAsyncComponent
{
    /// <summary>
    /// The work of one solve iteration of a GH_AsyncComponent: GetData on the UI thread, DoWork on a task, SetData when the component solves again.
    /// </summary>
    public abstract class WorkerInstance
    {
        protected WorkerInstance(GH_Component parent)
        {
            Parent = parent;
        }

        public GH_Component Parent { get; }

        public string Id { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public abstract WorkerInstance Duplicate();

        public abstract void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params);

        public abstract void DoWork(Action<string, double> ReportProgress, Action<string> Done);

        public abstract void SetData(IGH_DataAccess DA);
    }
}
