// Stand-in for the Grasshopper SDK (Rhino 7): GH_Convert and the casting rules between raw values and goo.
// Written from the plug-in's calls; not McNeel's code.
using System;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public static class GH_Convert
    {
        public static GeometryBase ToGeometryBase(object data)
        {
            return (data is IGH_Goo goo ? goo.ScriptVariable() : data) as GeometryBase;
        }

        // The goo Grasshopper wraps a raw value in, or null when there is none; goo stays as it is.
        internal static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case IGH_Goo goo: return goo;
                case string s: return new GH_String(s);
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case Curve c: return new GH_Curve(c);
                case Polyline p: return new GH_Curve(p.ToPolylineCurve());
                case Line l: return new GH_Curve(new LineCurve(l.From, l.To));
                case Brep b: return new GH_Brep(b);
                case Mesh m: return new GH_Mesh(m);
                case GeometryBase g: return new GH_GeometryWrapper(g);
                case Point3d p: return new GH_Point(p);
                case Plane p: return new GH_Plane(p);
                case Color c: return new GH_Colour(c);
                case Transform t: return new GH_Transform(t);
                default: return null;
            }
        }

        internal static string ToText(object value)
        {
            return value is IGH_Goo ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static double? ToDouble(object value)
        {
            switch (value)
            {
                case double d: return d;
                case int i: return i;
                case float f: return f;
                case long l: return l;
                case bool b: return b ? 1 : 0;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : (double?)null;
                default: return null;
            }
        }

        internal static bool? ToBool(object value)
        {
            return value is string s && bool.TryParse(s.Trim(), out var b) ? b : value is bool v ? v : ToDouble(value) is double d ? d != 0 : (bool?)null;
        }

        // A colour, or text that names one: "#RRGGBB" or a colour name.
        internal static Color? ToColour(object value)
        {
            try
            {
                return value is Color c ? c : value is string s ? ColorTranslator.FromHtml(s.Trim()) : (Color?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Reading data as T: the goo itself, its raw value, or a conversion (text, number, integer, boolean, a plane's origin as a point, goo of the value).
        internal static bool TryCast<T>(object data, out T result)
        {
            result = default;
            object value = data is IGH_Goo goo ? goo.ScriptVariable() : data;
            var type = typeof(T);
            object cast = data is T || value == null ? data
                : value is T ? value
                : type == typeof(string) || type == typeof(GH_String) ? ToText(data)
                : type == typeof(double) || type == typeof(GH_Number) ? ToDouble(value)
                : type == typeof(int) || type == typeof(GH_Integer) ? (ToDouble(value) is double d ? (int)Math.Round(d) : (object)null)
                : type == typeof(bool) || type == typeof(GH_Boolean) ? ToBool(value)
                : (type == typeof(Point3d) || type == typeof(GH_Point)) && value is Plane plane ? plane.Origin
                : value;
            if (!(cast is T) && ToGoo(cast) is IGH_Goo wrapped)
            {
                cast = wrapped is T ? wrapped : wrapped.ScriptVariable();
            }
            if (cast is T t)
            {
                result = t;
                return true;
            }
            return false;
        }
    }
}
