// Stand-in for the Grasshopper SDK (Rhino 7): GH_Document, which holds the objects and solves the expired ones upstream
// first. Every solution runs inside a task on the document's own TaskScheduler, so the tasks components start during a
// solve are counted until they finish. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;

namespace Grasshopper.Kernel
{
    // The document's context; the stand-in has only an open document and its close.
    public enum GH_DocumentContext
    {
        None,
        Close
    }

    public class GH_Document
    {
        private readonly List<GH_DocumentObject> objects = new List<GH_DocumentObject>();
        private readonly ConcurrentQueue<GH_DocumentObject> requests = new ConcurrentQueue<GH_DocumentObject>();
        private readonly SolutionScheduler scheduler = new SolutionScheduler();
        private readonly int uiThread = Thread.CurrentThread.ManagedThreadId;
        private GH_DocumentContext context = GH_DocumentContext.None;

        // 1 while a solution runs, 0 otherwise.
        public int SolutionDepth { get; private set; }

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (!(obj is GH_DocumentObject o) || objects.Contains(o))
            {
                return false;
            }
            o.Document = this;
            o.Expired = true;
            objects.Add(o);
            return true;
        }

        // As a user deletes the object from the canvas: it leaves the document and is told so.
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!(obj is GH_DocumentObject o) || !objects.Remove(o))
            {
                return false;
            }
            o.Document = null;
            o.RemovedFromDocument(this);
            return true;
        }

        // Setting it tells every object (Close: the document is closed).
        public GH_DocumentContext Context
        {
            get => context;
            set
            {
                context = value;
                objects.ForEach(o => o.DocumentContextChanged(this, value));
            }
        }

        // Solves every expired object (all of them when expireAllObjects), upstream before downstream.
        public void NewSolution(bool expireAllObjects)
        {
            if (!CanSolve)
            {
                if (expireAllObjects)
                {
                    objects.ForEach(requests.Enqueue);
                }
                return;
            }
            ApplyRequests();
            if (expireAllObjects)
            {
                objects.ForEach(o => o.Expire());
            }
            var solution = new Task(SolveAll);
            solution.RunSynchronously(scheduler);
            solution.GetAwaiter().GetResult();
        }

        // Runs queued UI calls and solves what they expire until no task started by a solution is pending, the UI queue
        // is empty and nothing is expired. False on timeout (a negative timeout waits for ever).
        public bool WaitForSolution(int millisecondsTimeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                while (RhinoApp.RunPendingUiAction(0))
                {
                }
                ApplyRequests();
                bool expired = objects.Any(o => o.Expired);
                if (expired)
                {
                    NewSolution(false);
                }
                else if (scheduler.Pending == 0 && !RhinoApp.RunPendingUiAction(0) && requests.IsEmpty)
                {
                    return true;
                }
                long left = millisecondsTimeout - watch.ElapsedMilliseconds;
                if (millisecondsTimeout >= 0 && left <= 0)
                {
                    return false;
                }
                if (!expired)
                {
                    RhinoApp.RunPendingUiAction((int)Math.Min(millisecondsTimeout < 0 ? 20 : left, 20));
                }
            }
        }

        private bool CanSolve => SolutionDepth == 0 && Thread.CurrentThread.ManagedThreadId == uiThread;

        internal void Expire(GH_DocumentObject obj, bool recompute)
        {
            if (!CanSolve)
            {
                requests.Enqueue(obj);
                return;
            }
            obj.Expire();
            if (recompute)
            {
                NewSolution(false);
            }
        }

        private void ApplyRequests()
        {
            while (requests.TryDequeue(out var obj))
            {
                obj.Expire();
            }
        }

        private void SolveAll()
        {
            SolutionDepth++;
            try
            {
                foreach (var obj in Ordered())
                {
                    if (obj.Expired)
                    {
                        obj.Solve();
                    }
                }
            }
            finally
            {
                SolutionDepth--;
            }
        }

        // Upstream first, following the wires into each object's inputs.
        private List<GH_DocumentObject> Ordered()
        {
            var order = new List<GH_DocumentObject>();
            var seen = new HashSet<GH_DocumentObject>();
            void Visit(GH_DocumentObject obj)
            {
                if (!seen.Add(obj))
                {
                    return;
                }
                foreach (var source in obj.InputParams.SelectMany(p => p.Sources))
                {
                    var upstream = ((GH_DocumentObject)source).TopLevel;
                    if (upstream.Document == this)
                    {
                        Visit(upstream);
                    }
                }
                order.Add(obj);
            }
            objects.ForEach(Visit);
            return order;
        }

        // Runs a solution inline; tasks queued to it go to the thread pool and are counted until they are done.
        private sealed class SolutionScheduler : TaskScheduler
        {
            private int pending;

            internal int Pending => Volatile.Read(ref pending);

            protected override void QueueTask(Task task)
            {
                Interlocked.Increment(ref pending);
                ThreadPool.UnsafeQueueUserWorkItem(_ =>
                {
                    try
                    {
                        TryExecuteTask(task);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref pending);
                    }
                }, null);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                return TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                return Enumerable.Empty<Task>();
            }
        }
    }
}
