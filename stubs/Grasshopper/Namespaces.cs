// Stand-in for the Grasshopper SDK (Rhino 7): namespaces the plug-in imports without using anything from them.
// Written from the plug-in's imports; not McNeel's code.
namespace Grasshopper.Kernel.Special
{
    internal static class SpecialNamespace
    {
    }
}

namespace Grasshopper.GUI
{
    internal static class GuiNamespace
    {
    }
}

namespace Grasshopper.Plugin
{
    internal static class PluginNamespace
    {
    }
}
