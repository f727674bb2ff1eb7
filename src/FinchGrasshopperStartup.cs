/*
 * During Grasshopper's priority load, registers the Finch category icon from an embedded resource
 * and the symbol letter F for that category, then lets loading proceed.
 */
using Grasshopper;
using Grasshopper.Kernel;

namespace Finch.GrasshopperPlugin
{
    public class FinchGrasshopperStartup : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            Instances.ComponentServer.AddCategoryIcon("Finch", GrasshopperHelper.GetEmbeddedResource("Finch.EmbeddedResources.Finch.png"));
            Instances.ComponentServer.AddCategorySymbolName("Finch", 'F');
            return GH_LoadingInstruction.Proceed;
        }
    }
}
