// Stand-in for the Grasshopper SDK (Rhino 7): parameters (one class for every Add*Parameter kind, and the Data parameter
// a user places on its own), their wires and data, and the attributes that lead from a parameter to its component.
// Written from the plug-in's calls; not McNeel's code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        bool Optional { get; set; }

        int SourceCount { get; }

        IList<IGH_Param> Sources { get; }

        IList<IGH_Param> Recipients { get; }

        GH_Structure<IGH_Goo> VolatileData { get; }

        void AddSource(IGH_Param source);

        void ClearData();
    }
}

namespace Grasshopper.Kernel.Attributes
{
    internal sealed class GH_ObjectAttributes : IGH_Attributes
    {
        private readonly IGH_Attributes parent;

        internal GH_ObjectAttributes(IGH_DocumentObject owner, IGH_Attributes parent)
        {
            DocObject = owner;
            this.parent = parent;
        }

        public IGH_Attributes GetTopLevel => parent?.GetTopLevel ?? this;

        public IGH_DocumentObject DocObject { get; }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    internal enum GH_ParamKind
    {
        Text,
        Number,
        Integer,
        Boolean,
        Geometry,
        Curve,
        Plane,
        Colour,
        Transform,
        Generic,
        Group,
        Point
    }

    public class GH_Param : GH_DocumentObject, IGH_Param
    {
        private readonly List<IGH_Param> sources = new List<IGH_Param>();
        private readonly List<IGH_Param> recipients = new List<IGH_Param>();
        private object[] persistent;
        internal readonly GH_ParamKind Kind;

        internal GH_Param(GH_DocumentObject owner, GH_ParamKind kind, string name, string nickname, string description, GH_ParamAccess access)
            : base(name, nickname, description, "Params", kind.ToString())
        {
            Kind = kind;
            Access = access;
            if (owner != null)
            {
                Attributes = new Grasshopper.Kernel.Attributes.GH_ObjectAttributes(this, owner.Attributes);
            }
        }

        internal static GH_Param Create(GH_DocumentObject owner, GH_ParamKind kind, string name, string nickname, string description, GH_ParamAccess access)
        {
            bool preview = kind == GH_ParamKind.Geometry || kind == GH_ParamKind.Curve || kind == GH_ParamKind.Plane || kind == GH_ParamKind.Generic || kind == GH_ParamKind.Group;
            return preview ? new GH_PreviewParam(owner, kind, name, nickname, description, access) : new GH_Param(owner, kind, name, nickname, description, access);
        }

        /// <summary>
        /// The id is built from the kind, so it is not the id of Grasshopper's own class for that
        /// kind of parameter.
        /// </summary>
        public override Guid ComponentGuid => new Guid(0x6a3f0000 + (int)Kind, 0x6748, 0x4b50, 0x9a, 0x72, 0x61, 0x6d, 0x00, 0x00, 0x00, 0x01);

        public GH_ParamAccess Access { get; }

        public bool Optional { get; set; }

        public int SourceCount => sources.Count;

        public IList<IGH_Param> Sources => sources.AsReadOnly();

        public IList<IGH_Param> Recipients => recipients.AsReadOnly();

        public GH_Structure<IGH_Goo> VolatileData { get; } = new GH_Structure<IGH_Goo>();

        internal override IEnumerable<IGH_Param> InputParams => new[] { this };

        internal override IEnumerable<IGH_Param> OutputParams => new[] { this };

        public void ClearData()
        {
            VolatileData.Clear();
        }

        // Wires source -> this, expires the receiving object and raises ObjectChanged (Sources) on this parameter.
        public void AddSource(IGH_Param source)
        {
            if (source == null || sources.Contains(source))
            {
                return;
            }
            sources.Add(source);
            ((GH_Param)source).recipients.Add(this);
            TopLevel.ExpireSolution(false);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }

        // The values this input uses while it has no sources, converted by the parameter's kind.
        public void SetPersistentData(params object[] values)
        {
            persistent = values ?? new object[0];
            TopLevel.ExpireSolution(false);
        }

        /// <summary>
        /// Source goo is copied unchanged, so a Number input wired to a Text output keeps GH_String
        /// items, unlike Grasshopper, which casts incoming data to the parameter's type; only
        /// persistent values pass through ToGoo.
        /// </summary>
        internal void Collect()
        {
            VolatileData.Clear();
            if (sources.Count > 0)
            {
                foreach (var source in sources)
                {
                    foreach (var path in source.VolatileData.Paths.ToList())
                    {
                        VolatileData.EnsurePath(path).AddRange(source.VolatileData[path]);
                    }
                }
            }
            else if (persistent != null)
            {
                VolatileData.EnsurePath(new GH_Path(0)).AddRange(persistent.Select(ToGoo));
            }
        }

        internal override void Solve()
        {
            Expired = false;
            ClearRuntimeMessages();
            Collect();
            if (Locked)
            {
                ClearData();
            }
        }

        // Raw data to goo the way the parameter's kind casts it; goo stays as it is. A failed cast gives null and an error.
        internal IGH_Goo ToGoo(object value)
        {
            if (value == null || value is IGH_Goo)
            {
                return (IGH_Goo)value;
            }
            IGH_Goo goo;
            switch (Kind)
            {
                case GH_ParamKind.Text:
                    goo = new GH_String(GH_Convert.ToText(value));
                    break;
                case GH_ParamKind.Number:
                    goo = GH_Convert.ToDouble(value) is double d ? new GH_Number(d) : null;
                    break;
                case GH_ParamKind.Integer:
                    goo = GH_Convert.ToDouble(value) is double i ? new GH_Integer((int)Math.Round(i)) : null;
                    break;
                case GH_ParamKind.Boolean:
                    goo = GH_Convert.ToBool(value) is bool b ? new GH_Boolean(b) : null;
                    break;
                case GH_ParamKind.Colour:
                    goo = GH_Convert.ToColour(value) is Color c ? new GH_Colour(c) : null;
                    break;
                case GH_ParamKind.Generic:
                case GH_ParamKind.Group:
                    goo = GH_Convert.ToGoo(value) ?? new GH_ObjectWrapper(value);
                    break;
                default:
                    goo = GH_Convert.ToGoo(value);
                    break;
            }
            if (goo == null)
            {
                TopLevel.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {value.GetType().Name} to {Kind}");
            }
            return goo;
        }
    }

    // The Data parameter on its own on the canvas, passing on what its sources give.
    public class Param_GenericObject : GH_Param
    {
        public Param_GenericObject()
            : base(null, GH_ParamKind.Generic, "Data", "Data", "Contains a collection of generic data", GH_ParamAccess.tree)
        {
        }
    }

    internal sealed class GH_PreviewParam : GH_Param, IGH_PreviewObject
    {
        internal GH_PreviewParam(GH_DocumentObject owner, GH_ParamKind kind, string name, string nickname, string description, GH_ParamAccess access)
            : base(owner, kind, name, nickname, description, access)
        {
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Every item is drawn in this one fixed colour, selected or not, unlike Grasshopper,
            // which uses its preview colours and changes them on selection.
            var color = Color.FromArgb(150, 0, 0);
            foreach (var goo in VolatileData)
            {
                if (goo is IGH_PreviewData data)
                {
                    data.DrawViewportWires(new GH_PreviewWireArgs(args.Display, color));
                }
                else if (goo is GH_Curve curve && curve.Value != null)
                {
                    args.Display.DrawCurve(curve.Value, color);
                }
            }
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            foreach (var data in VolatileData.OfType<IGH_PreviewData>())
            {
                // The mesh arguments are empty, with no pipeline or material, unlike Grasshopper,
                // which passes both.
                data.DrawViewportMeshes(new GH_PreviewMeshArgs());
            }
        }
    }
}
