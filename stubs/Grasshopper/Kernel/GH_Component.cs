// Stand-in for the Grasshopper SDK (Rhino 7): GH_Component, its parameter managers and server, and how one component solves
// (data collection, iterations). Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        internal GH_ComponentParamServer()
        {
        }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();

        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public int IndexOfInputParam(string name)
        {
            return Input.FindIndex(p => p.Name == name);
        }

        public int IndexOfOutputParam(string name)
        {
            return Output.FindIndex(p => p.Name == name);
        }
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>
        /// This stub only stores the text, while Grasshopper also draws it in a bar under the
        /// component on the canvas.
        /// </summary>
        public string Message { get; set; }

        internal override IEnumerable<IGH_Param> InputParams => Params.Input;

        internal override IEnumerable<IGH_Param> OutputParams => Params.Output;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        protected virtual void BeforeSolveInstance()
        {
        }

        protected virtual void AfterSolveInstance()
        {
        }

        // Nothing here reads it: it is only overridden.
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        public virtual void DrawViewportWires(IGH_PreviewArgs args)
        {
            foreach (var p in Params.Output.OfType<IGH_PreviewObject>())
            {
                p.DrawViewportWires(args);
            }
        }

        public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            foreach (var p in Params.Output.OfType<IGH_PreviewObject>())
            {
                p.DrawViewportMeshes(args);
            }
        }

        // Inputs collect their data; a required input without data stops the solve with a warning. Item and list inputs
        // walk the branches (the last one repeats), item inputs also walk the items of the branch (the last one repeats).
        internal override void Solve()
        {
            Expired = false;
            ClearRuntimeMessages();
            foreach (var p in Params.Output)
            {
                p.ClearData();
            }
            if (Locked)
            {
                return;
            }
            var inputs = Params.Input.Cast<GH_Param>().ToList();
            inputs.ForEach(p => p.Collect());
            var missing = inputs.Where(p => !p.Optional && p.VolatileData.IsEmpty).ToList();
            foreach (var p in missing)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.Name} failed to collect data");
            }
            if (missing.Count > 0)
            {
                return;
            }
            Guard(BeforeSolveInstance);
            var walkers = inputs.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            int branches = walkers.Select(p => p.VolatileData.PathCount).DefaultIfEmpty(0).Max();
            var governor = walkers.FirstOrDefault(p => p.VolatileData.PathCount == branches && branches > 0);
            var access = new GH_DataAccess(this);
            for (int b = 0; b < Math.Max(1, branches); b++)
            {
                access.Branch = b;
                access.Path = governor == null ? new GH_Path(0) : governor.VolatileData.Paths[b];
                access.Items = walkers.Where(p => p.Access == GH_ParamAccess.item).Select(p => access.BranchOf(p)?.Count ?? 0).DefaultIfEmpty(1).Max();
                access.Items = Math.Max(1, access.Items);
                for (access.Item = 0; access.Item < access.Items; access.Item++)
                {
                    Guard(() => SolveInstance(access));
                    access.Iteration++;
                }
            }
            Guard(AfterSolveInstance);
        }

        private void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message);
            }
        }

        public abstract class GH_ParamManager
        {
            private readonly GH_Component owner;
            private readonly List<IGH_Param> list;

            internal GH_ParamManager(GH_Component owner, List<IGH_Param> list)
            {
                this.owner = owner;
                this.list = list;
            }

            public int ParamCount => list.Count;

            public IGH_Param this[int index] => list[index];

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Text, name, nickname, description, access);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Number, name, nickname, description, access);

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Integer, name, nickname, description, access);

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Boolean, name, nickname, description, access);

            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Geometry, name, nickname, description, access);

            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Curve, name, nickname, description, access);

            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Point, name, nickname, description, access);

            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Plane, name, nickname, description, access);

            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Colour, name, nickname, description, access);

            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Transform, name, nickname, description, access);

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Generic, name, nickname, description, access);

            public int AddGroupParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(GH_ParamKind.Group, name, nickname, description, access);

            private int Add(GH_ParamKind kind, string name, string nickname, string description, GH_ParamAccess access)
            {
                list.Add(GH_Param.Create(owner, kind, name, nickname, description, access));
                return list.Count - 1;
            }
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner)
                : base(owner, owner.Params.Input)
            {
            }
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner)
                : base(owner, owner.Params.Output)
            {
            }
        }
    }
}
