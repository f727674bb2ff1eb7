// Stand-in for GH_IO (Grasshopper's file I/O, Rhino 7): the writer/reader interfaces components save settings through.
// Written from the plug-in's calls; not McNeel's code.
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetBoolean(string itemName, bool itemValue);
    }

    public interface GH_IReader
    {
        bool TryGetBoolean(string itemName, ref bool value);
    }
}
