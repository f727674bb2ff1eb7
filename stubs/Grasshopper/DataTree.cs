// Stand-in for the Grasshopper SDK (Rhino 7): DataTree<T>, the plain-object data tree components fill. Written from the plug-in's calls; not McNeel's code.
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }

        IList Branch(GH_Path path);
    }
}

namespace Grasshopper
{
    // Branches sorted by path, created on first use.
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> data = new SortedList<GH_Path, List<T>>();

        public DataTree()
        {
        }

        IList<GH_Path> IGH_DataTree.Paths => data.Keys;

        IList IGH_DataTree.Branch(GH_Path path)
        {
            return data.TryGetValue(path, out var branch) ? branch : null;
        }

        public void Add(T data, GH_Path path)
        {
            EnsurePath(path).Add(data);
        }

        public void AddRange(IEnumerable<T> data, GH_Path path)
        {
            EnsurePath(path).AddRange(data);
        }

        public List<T> EnsurePath(GH_Path path)
        {
            if (!data.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                data.Add(path, branch);
            }
            return branch;
        }

        public void Clear()
        {
            data.Clear();
        }
    }
}
