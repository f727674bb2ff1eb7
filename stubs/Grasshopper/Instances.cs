// Stand-in for the Grasshopper SDK (Rhino 7): Instances.ComponentServer, category icons and symbols, and the assembly
// priority hook run when a plug-in loads. Written from the plug-in's calls; not McNeel's code.
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}

namespace Grasshopper.Kernel
{
    public class GH_ComponentServer
    {
        private readonly Dictionary<string, Bitmap> icons = new Dictionary<string, Bitmap>();
        private readonly Dictionary<string, char> symbols = new Dictionary<string, char>();

        internal GH_ComponentServer()
        {
        }

        public void AddCategoryIcon(string category, Bitmap icon)
        {
            icons[category] = icon;
        }

        public void AddCategorySymbolName(string category, char symbol)
        {
            symbols[category] = symbol;
        }

        // Host-facing: null / '\0' when the category has none.
        public Bitmap GetCategoryIcon(string category)
        {
            return icons.TryGetValue(category, out var icon) ? icon : null;
        }

        public char GetCategorySymbolName(string category)
        {
            return symbols.TryGetValue(category, out var symbol) ? symbol : '\0';
        }
    }

    public enum GH_LoadingInstruction
    {
        /// <summary>
        /// Only Proceed exists in this stub. Grasshopper's enum also has Abort.
        /// </summary>
        Proceed
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
