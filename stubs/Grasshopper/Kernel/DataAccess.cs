// Stand-in for the Grasshopper SDK (Rhino 7): IGH_DataAccess, what SolveInstance reads its inputs from and writes its outputs to.
// Written from the plug-in's calls; not McNeel's code.
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }

        bool GetData<T>(int index, ref T destination);

        bool GetData<T>(string name, ref T destination);

        bool GetDataList<T>(int index, List<T> list);

        bool GetDataList<T>(string name, List<T> list);

        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;

        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;

        bool SetData(int index, object data);

        bool SetData(string name, object data);

        bool SetDataList(int index, IEnumerable data);

        bool SetDataList(string name, IEnumerable data);

        bool SetDataTree(int index, IGH_DataTree tree);

        bool SetDataTree(int index, IGH_Structure tree);
    }

    // One per solve; GH_Component.Solve moves it from iteration to iteration (branch, item, governing path).
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;
        internal int Branch;
        internal int Item;
        internal int Items;
        internal GH_Path Path;

        internal GH_DataAccess(GH_Component component)
        {
            this.component = component;
        }

        public int Iteration { get; internal set; }

        private GH_Param In(int index) => index >= 0 && index < component.Params.Input.Count ? (GH_Param)component.Params.Input[index] : null;

        private GH_Param Out(int index) => index >= 0 && index < component.Params.Output.Count ? (GH_Param)component.Params.Output[index] : null;

        // A list output gets the governing path, plus the item index when the branch gives several iterations.
        private GH_Path ListPath => Items > 1 ? Path.AppendElement(Item) : Path;

        internal List<IGH_Goo> BranchOf(GH_Param p)
        {
            int count = p.VolatileData.PathCount;
            return count == 0 ? null : p.VolatileData.Branches[p.Access == GH_ParamAccess.tree ? 0 : System.Math.Min(Branch, count - 1)];
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var p = In(index);
            var items = p == null ? null : BranchOf(p);
            if (items == null || items.Count == 0)
            {
                return false;
            }
            var goo = items[p.Access == GH_ParamAccess.item ? System.Math.Min(Item, items.Count - 1) : 0];
            // A failed cast returns false silently in this stub, whereas Grasshopper's GetData
            // also adds a runtime error to the component saying the data conversion failed.
            if (!GH_Convert.TryCast(goo, out T value))
            {
                return false;
            }
            destination = value;
            return true;
        }

        public bool GetData<T>(string name, ref T destination) => GetData(component.Params.IndexOfInputParam(name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            var p = In(index);
            var items = p == null ? null : BranchOf(p);
            if (items == null || items.Count == 0)
            {
                return false;
            }
            foreach (var goo in items)
            {
                // Items that don't cast are dropped without any runtime message, whereas
                // Grasshopper reports the failed conversion on the component.
                if (GH_Convert.TryCast(goo, out T value))
                {
                    list.Add(value);
                }
            }
            return true;
        }

        public bool GetDataList<T>(string name, List<T> list) => GetDataList(component.Params.IndexOfInputParam(name), list);

        // Always a structure (empty when the input has no data), converted item by item to T.
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            var p = In(index);
            if (p == null)
            {
                return false;
            }
            foreach (var path in p.VolatileData.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (var goo in p.VolatileData[path])
                {
                    branch.Add(GH_Convert.TryCast(goo, out T value) ? value : default);
                }
            }
            return true;
        }

        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(component.Params.IndexOfInputParam(name), out tree);

        public bool SetData(int index, object data)
        {
            var p = Out(index);
            p?.VolatileData.Append(p.ToGoo(data), p.Access == GH_ParamAccess.list ? ListPath : Path);
            return p != null;
        }

        public bool SetData(string name, object data) => SetData(component.Params.IndexOfOutputParam(name), data);

        public bool SetDataList(int index, IEnumerable data)
        {
            var p = Out(index);
            if (p == null || data == null)
            {
                return false;
            }
            var branch = p.VolatileData.EnsurePath(ListPath);
            foreach (var item in data)
            {
                branch.Add(p.ToGoo(item));
            }
            return true;
        }

        public bool SetDataList(string name, IEnumerable data) => SetDataList(component.Params.IndexOfOutputParam(name), data);

        public bool SetDataTree(int index, IGH_DataTree tree) => tree != null && SetTree(index, tree.Paths, tree.Branch);

        public bool SetDataTree(int index, IGH_Structure tree) => tree != null && SetTree(index, tree.Paths, tree.get_Branch);

        // The tree's branches are appended to the output as they are, paths kept.
        private bool SetTree(int index, IList<GH_Path> paths, System.Func<GH_Path, IList> branchOf)
        {
            var p = Out(index);
            if (p == null)
            {
                return false;
            }
            foreach (var path in paths)
            {
                var branch = p.VolatileData.EnsurePath(path);
                foreach (var item in branchOf(path))
                {
                    branch.Add(p.ToGoo(item));
                }
            }
            return true;
        }
    }
}
