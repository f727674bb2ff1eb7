// Stand-in for the Grasshopper SDK (Rhino 7): goo for text, numbers, integers, booleans, colours and transforms.
// Written from the plug-in's calls; not McNeel's code.
using System.Drawing;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_String : GH_Goo<string>
    {
        public GH_String(string value)
        {
            Value = value;
        }

        public override string TypeName => "Text";

        public override string TypeDescription => "A text string";

        public override IGH_Goo Duplicate() => new GH_String(Value);

        public override string ToString() => Value ?? "";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number(double value)
        {
            Value = value;
        }

        public override bool IsValid => !double.IsNaN(Value) && !double.IsInfinity(Value);

        public override string TypeName => "Number";

        public override string TypeDescription => "A double precision number";

        public override IGH_Goo Duplicate() => new GH_Number(Value);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer(int value)
        {
            Value = value;
        }

        public override string TypeName => "Integer";

        public override string TypeDescription => "A 32-bit integer";

        public override IGH_Goo Duplicate() => new GH_Integer(Value);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean(bool value)
        {
            Value = value;
        }

        public override string TypeName => "Boolean";

        public override string TypeDescription => "A boolean (true or false)";

        public override IGH_Goo Duplicate() => new GH_Boolean(Value);
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour(Color value)
        {
            Value = value;
        }

        public override string TypeName => "Colour";

        public override string TypeDescription => "An ARGB colour";

        public override IGH_Goo Duplicate() => new GH_Colour(Value);

        public override string ToString() => $"{Value.R},{Value.G},{Value.B}";
    }

    public class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform(Transform value)
        {
            Value = value;
        }

        public override string TypeName => "Transform";

        public override string TypeDescription => "A 4x4 transformation";

        public override IGH_Goo Duplicate() => new GH_Transform(Value);
    }
}
