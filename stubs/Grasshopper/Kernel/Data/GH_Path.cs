// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// A data tree path such as {0;1}.
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] m_indices;

        public GH_Path(params int[] args)
        {
            m_indices = args == null ? new int[0] : (int[])args.Clone();
        }

        public int[] Indices => (int[])m_indices.Clone();

        public int Length => m_indices.Length;

        public int this[int index] => m_indices[index];

        public bool Equals(GH_Path other) =>
            other is object && m_indices.SequenceEqual(other.m_indices);

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (int i in m_indices)
                hash = hash * 31 + i;
            return hash;
        }

        /// <summary>Paths sort index by index; a shorter path that is a prefix comes first.</summary>
        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            int n = Math.Min(m_indices.Length, other.m_indices.Length);
            for (int i = 0; i < n; i++)
            {
                int c = m_indices[i].CompareTo(other.m_indices[i]);
                if (c != 0) return c;
            }
            return m_indices.Length.CompareTo(other.m_indices.Length);
        }

        public override string ToString() => "{" + string.Join(";", m_indices) + "}";
    }
}
