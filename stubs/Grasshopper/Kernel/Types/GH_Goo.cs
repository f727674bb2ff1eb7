// Stand-in for the Grasshopper SDK (Rhino 7): goo, the wrappers every piece of data travels in. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }

        // The raw value inside the goo.
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }

        IGH_GeometricGoo Transform(Transform xform);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo()
        {
        }

        public virtual T Value { get; set; }

        public virtual bool IsValid => Value != null;

        public abstract string TypeName { get; }

        public abstract string TypeDescription { get; }

        public abstract IGH_Goo Duplicate();

        public virtual object ScriptVariable()
        {
            return Value;
        }

        /// <summary>
        /// Tries GH_Convert here, unlike Grasshopper, where the base CastFrom returns false and
        /// each goo type supplies its own conversions.
        /// </summary>
        public virtual bool CastFrom(object source)
        {
            if (!GH_Convert.TryCast(source, out T value))
            {
                return false;
            }
            Value = value;
            return true;
        }

        public override string ToString()
        {
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
        }
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo()
        {
        }

        public abstract BoundingBox Boundingbox { get; }

        public abstract BoundingBox GetBoundingBox(Transform xform);

        public abstract IGH_GeometricGoo DuplicateGeometry();

        public abstract IGH_GeometricGoo Transform(Transform xform);

        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);

        public override IGH_Goo Duplicate()
        {
            return DuplicateGeometry();
        }

        public override string ToString()
        {
            return Value is GeometryBase ? Value.GetType().Name : base.ToString();
        }
    }

    // Keeps any other object a generic parameter is given.
    internal sealed class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper(object value)
        {
            Value = value;
        }

        public override string TypeName => Value?.GetType().Name ?? "Object";

        public override string TypeDescription => "A wrapped object";

        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(Value);
    }
}
