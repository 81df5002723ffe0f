// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// A data tree: branches of goo items, each under a path, kept in path order.
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly List<GH_Path> m_paths = new List<GH_Path>();
        private readonly List<List<T>> m_data = new List<List<T>>();

        public GH_Structure() { }

        public int PathCount => m_paths.Count;

        public int DataCount
        {
            get
            {
                int n = 0;
                foreach (var branch in m_data) n += branch.Count;
                return n;
            }
        }

        public IList<GH_Path> Paths => m_paths.AsReadOnly();

        public IList<List<T>> Branches => m_data.AsReadOnly();

        public List<T> get_Branch(GH_Path path)
        {
            int i = m_paths.IndexOf(path);
            return i < 0 ? null : m_data[i];
        }

        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);

        /// <summary>The branch at the path, created (in path order) when missing.</summary>
        public List<T> EnsurePath(GH_Path path)
        {
            int i = m_paths.IndexOf(path);
            if (i >= 0) return m_data[i];
            int at = m_paths.Count;
            while (at > 0 && m_paths[at - 1].CompareTo(path) > 0) at--;
            var branch = new List<T>();
            m_paths.Insert(at, path);
            m_data.Insert(at, branch);
            return branch;
        }

        /// <summary>Appends to the last branch, or to {0} when the tree is empty.</summary>
        public void Append(T data)
        {
            if (m_paths.Count == 0) EnsurePath(new GH_Path(0));
            m_data[m_data.Count - 1].Add(data);
        }

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Clear()
        {
            m_paths.Clear();
            m_data.Clear();
        }

        public T get_FirstItem(bool filter_nulls)
        {
            foreach (var branch in m_data)
                foreach (var item in branch)
                    if (!filter_nulls || item != null)
                        return item;
            return default;
        }

        public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        {
            foreach (var branch in m_data)
                foreach (var item in branch)
                    if (!skipNulls || item != null)
                        yield return item;
        }

        public override string ToString() => $"Tree (PathCount={PathCount} DataCount={DataCount})";
    }
}
