// Stand-in for the Grasshopper SDK (Rhino 7): GH_Structure<T>, the goo data tree. Written from the plug-in's calls; not McNeel's code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }

        IList get_Branch(GH_Path path);
    }

    // Branches are kept sorted by path; get_Branch and Branches hand out the stored lists themselves.
    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> data = new SortedList<GH_Path, List<T>>();

        public GH_Structure()
        {
        }

        public IList<GH_Path> Paths => data.Keys;

        public IList<List<T>> Branches => data.Values;

        public int PathCount => data.Count;

        /// <summary>
        /// DataCount is internal here, while Grasshopper's GH_Structure exposes it publicly.
        /// </summary>
        internal int DataCount => data.Values.Sum(b => b.Count);

        public bool IsEmpty => DataCount == 0;

        public List<T> this[GH_Path path] => data.TryGetValue(path, out var branch) ? branch : null;

        public T this[GH_Path path, int index] => this[path][index];

        public IList get_Branch(GH_Path path)
        {
            return this[path];
        }

        public IList get_Branch(int index)
        {
            return data.Values[index];
        }

        public T get_DataItem(int index)
        {
            return index < 0 ? default : this.Skip(index).FirstOrDefault();
        }

        public T get_DataItem(GH_Path path, int index)
        {
            var branch = this[path];
            return branch != null && index >= 0 && index < branch.Count ? branch[index] : default;
        }

        public T get_FirstItem(bool skipNulls)
        {
            return AllData(skipNulls).FirstOrDefault();
        }

        public bool PathExists(GH_Path path)
        {
            return data.ContainsKey(path);
        }

        public IEnumerable<T> AllData(bool skipNulls)
        {
            return skipNulls ? this.Where(x => x != null) : this;
        }

        public void Append(T data, GH_Path path)
        {
            EnsurePath(path).Add(data);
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

        public IEnumerator<T> GetEnumerator()
        {
            return data.Values.SelectMany(b => b).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
