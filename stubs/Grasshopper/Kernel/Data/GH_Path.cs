// Stand-in for the Grasshopper SDK (Rhino 7): GH_Path, the address of a branch in a data tree. Written from the plug-in's calls; not McNeel's code.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    // Immutable; equal paths have equal hashes. Ordered shorter first, then element by element.
    public class GH_Path : IComparable<GH_Path>
    {
        private readonly int[] indices;

        public GH_Path(int index)
        {
            indices = new[] { index };
        }

        public GH_Path(params int[] args)
        {
            indices = (int[])(args ?? new int[0]).Clone();
        }

        public GH_Path(GH_Path other)
        {
            indices = (int[])other.indices.Clone();
        }

        public int[] Indices => (int[])indices.Clone();

        /// <summary>
        /// Length is internal here, while Grasshopper's GH_Path exposes it publicly.
        /// </summary>
        internal int Length => indices.Length;

        public GH_Path AppendElement(int index)
        {
            return new GH_Path(indices.Concat(new[] { index }).ToArray());
        }

        public GH_Path CullElement()
        {
            return new GH_Path(indices.Take(Math.Max(0, indices.Length - 1)).ToArray());
        }

        public GH_Path Increment(int index)
        {
            var copy = Indices;
            copy[index]++;
            return new GH_Path(copy);
        }

        public int CompareTo(GH_Path other)
        {
            if (other is null)
            {
                return 1;
            }
            if (indices.Length != other.indices.Length)
            {
                return indices.Length.CompareTo(other.indices.Length);
            }
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i] != other.indices[i])
                {
                    return indices[i].CompareTo(other.indices[i]);
                }
            }
            return 0;
        }

        public override bool Equals(object obj)
        {
            return obj is GH_Path other && CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (int i in indices)
            {
                hash = hash * 31 + i;
            }
            return hash;
        }

        public override string ToString()
        {
            return "{" + string.Join(";", indices) + "}";
        }
    }
}
