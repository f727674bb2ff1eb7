// Stand-in for RhinoCommon (Rhino 7 SDK): namespaces the plug-in imports but uses little or nothing of. Written from the plug-in's calls; not McNeel's code.
namespace Rhino.Render
{
    // Only named by `using static`; keep it empty.
    public class TextureGraphInfo
    {
    }
}

namespace Rhino.Collections
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rhino.Commands
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rhino.UI
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rhino.Runtime
{
    internal static class NamespaceMarker
    {
    }
}
