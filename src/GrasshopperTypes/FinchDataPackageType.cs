/*
 * Wraps a FinchDataPackage as plain, non-geometric Grasshopper goo. Validity only checks for a
 * value. ToString prints the package and, when debug logging is on, appends its variant entries.
 */
using Finch.GrasshopperPlugin;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System.Text;

namespace Finch.GrasshopperTypes
{
    public class FinchDataPackageType : GH_Goo<FinchDataPackage>
    {
        public FinchDataPackageType(FinchDataPackage fdp)
        {
            Value = fdp;
        }

        /// <summary>
        /// A null package is the only invalid state this wrapper checks.
        /// </summary>
        public override bool IsValid => Value != null;

        public override string TypeName => "FinchDataPackage";
        public override string TypeDescription => "Finch Data Package";

        public override IGH_Goo Duplicate()
        {
            // A new wrapper is made, but the package is passed straight through rather than
            // duplicated.
            return new FinchDataPackageType(Value);
        }

        // Grasshopper calls ToString often, so the per-variant breakdown is only built in debug mode.
        public override string ToString()
        {
            if (Value != null)
            {
                var toString = Value.ToString();
                if (LogHelper.isDebug)
                {
                    var v = new StringBuilder();
                    foreach (var variant in Value.VariantData)
                    {
                        // Each variant entry goes on its own line as key, colon, value after the
                        // package's own text.
                        v.AppendLine(variant.Key + ":" + variant.Value);
                    }
                    toString += " " + v.ToString();
                }
                return toString;
            }
            else
                return string.Empty;
        }
    }
}
