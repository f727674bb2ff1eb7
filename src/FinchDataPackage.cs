/*
 * Bundles a Finch project and variant with optional variant data info and string-keyed variant
 * data, so they can travel through Grasshopper as one value. The constructor sets only Project and
 * Variant, and the other two properties stay null until they are assigned.
 */
using Finch.Api;

using System.Collections.Generic;

namespace Finch.GrasshopperPlugin
{
        public class FinchDataPackage
        {
            public FinchDataPackage(Project project, Variant variant)
            {
                Project = project;
                Variant = variant;
            }

            public Project Project { get; set; }
            public Variant Variant { get; set; }
            public List<VariantDataInfo> VariantDataInfo { get; set; }
            public Dictionary<string, VariantData> VariantData { get; set; }

            public override string ToString()
            {
                // The result is "ProjectName:VariantName". A part is dropped when its object is
                // null, and the result is an empty string when both are null.
                string s = "";
                if (Project != null)
                    s = Project.Name + ":";
                if (Variant != null)
                    s += Variant.Name;
                return s;
            }
        }
}
