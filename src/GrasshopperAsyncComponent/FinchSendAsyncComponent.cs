/*
 * Turns a boolean Send input into a one-shot trigger for async workers. The component registers an
 * optional Send parameter and keeps the last value seen for each solve iteration index. Each
 * worker's GetData reads Send and asks Triggered whether the value rose from false to true. It
 * stores that answer in sendData, which the worker's own DoWork or SetData can act on.
 */
using System;
using System.Collections.Generic;
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;

namespace GrasshopperAsyncComponent
{
    /// <summary>
    /// An async component with a Send trigger: its workers send only on the solve where the trigger turns true.
    /// </summary>
    public abstract class FinchSendAsyncComponent : GH_AsyncComponent
    {
        /// <summary>
        /// Keyed by DA.Iteration and kept across solves, so iteration 2 is compared with iteration
        /// 2 of the previous solve; a key not yet present reads as false.
        /// </summary>
        private readonly Dictionary<int, bool> lastSend = new Dictionary<int, bool>();

        protected FinchSendAsyncComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        public virtual string SendName => "Send";

        protected virtual string ComponentHelp => null;

        protected virtual string SharedHelp => null;

        protected override string HelpDescription => GrasshopperHelper.BuildHelp(Description, ComponentHelp, SharedHelp);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter(SendName, "S", "Set to true to send once. A trigger, not a setting", GH_ParamAccess.item);
            Params.Input[Params.IndexOfInputParam(SendName)].Optional = true;
        }

        /// <summary>
        /// True when the trigger of this iteration went from false to true.
        /// </summary>
        internal bool Triggered(int iteration, bool send)
        {
            lastSend.TryGetValue(iteration, out bool sent);
            lastSend[iteration] = send;
            // Example: for one iteration, Send values true, true, false, true over successive
            // solves give true, false, false, true.
            return send && !sent;
        }
    }

    public abstract class FinchSendAsyncWorker : WorkerInstance
    {
        protected bool sendData;

        protected FinchSendAsyncWorker(GH_Component parent) : base(parent)
        {
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer Params)
        {
            var component = (FinchSendAsyncComponent)Parent;
            bool send = false;
            DA.GetData(Params.IndexOfInputParam(component.SendName), ref send);
            sendData = component.Triggered(DA.Iteration, send);
        }

        public override void DoWork(Action<string, double> ReportProgress, Action<string> Done)
        {
        }
    }
}
