// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// IGH_DataAccess, and the iterator a component's SolveInstance reads its inputs from and
// writes its outputs to.
using System;
using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
    }

    /// <summary>
    /// Iterates the inputs Grasshopper's default way: branch by branch (the input with the most
    /// branches sets the count, shorter ones repeat their last branch), and within a branch
    /// over the longest item-access list (shorter lists repeat their last item). List inputs get
    /// the whole branch, tree inputs the whole tree. Outputs are appended under the path of the
    /// current branch.
    /// </summary>
    public class GH_StructureIterator : IGH_DataAccess
    {
        private readonly GH_Component m_owner;
        private int m_branch;
        private int m_item;
        private int m_branchCount;
        private int m_itemCount;
        private bool m_started;

        /// <summary>
        /// Data access at the first iteration. Inputs without sources and without data take their
        /// persistent data first, as a solve would.
        /// </summary>
        public GH_StructureIterator(GH_Component owner) : this(owner, true) { }

        internal GH_StructureIterator(GH_Component owner, bool collect)
        {
            m_owner = owner ?? throw new ArgumentNullException(nameof(owner));
            if (collect)
            {
                foreach (var p in owner.Params.Input)
                    if (p.SourceCount == 0)
                        p.CollectData();
            }
            m_branchCount = 1;
            foreach (var p in owner.Params.Input)
                if (p.Access != GH_ParamAccess.tree)
                    m_branchCount = Math.Max(m_branchCount, p.VolatileData.PathCount);
            m_itemCount = CountItems(0);
        }

        public int Iteration { get; private set; }

        /// <summary>Steps to the next iteration; false when all are done.</summary>
        internal bool MoveNext()
        {
            if (!m_started)
            {
                m_started = true;
                return true;
            }
            Iteration++;
            m_item++;
            if (m_item >= m_itemCount)
            {
                m_branch++;
                m_item = 0;
                if (m_branch >= m_branchCount)
                    return false;
                m_itemCount = CountItems(m_branch);
            }
            return true;
        }

        private int CountItems(int branch)
        {
            int count = 1;
            foreach (var p in m_owner.Params.Input)
            {
                if (p.Access != GH_ParamAccess.item)
                    continue;
                var items = BranchOf(p, branch);
                if (items != null)
                    count = Math.Max(count, items.Count);
            }
            return count;
        }

        private static IList BranchOf(IGH_Param p, int branch)
        {
            var tree = p.VolatileData;
            if (tree.PathCount == 0)
                return null;
            return tree.get_Branch(tree.Paths[Math.Min(branch, tree.PathCount - 1)]);
        }

        /// <summary>The path outputs are written under: the current branch of the input with the most branches.</summary>
        private GH_Path OutputPath()
        {
            IGH_Param widest = null;
            foreach (var p in m_owner.Params.Input)
            {
                if (p.Access == GH_ParamAccess.tree)
                    continue;
                if (widest == null || p.VolatileData.PathCount > widest.VolatileData.PathCount)
                    widest = p;
            }
            if (widest == null || widest.VolatileData.PathCount == 0)
                return new GH_Path(0);
            var paths = widest.VolatileData.Paths;
            return paths[Math.Min(m_branch, paths.Count - 1)];
        }

        private IGH_Param Input(int index)
        {
            if (index < 0 || index >= m_owner.Params.Input.Count)
                throw new IndexOutOfRangeException($"Input parameter index {index} is out of range.");
            return m_owner.Params.Input[index];
        }

        private IGH_Param Output(int index)
        {
            if (index < 0 || index >= m_owner.Params.Output.Count)
                throw new IndexOutOfRangeException($"Output parameter index {index} is out of range.");
            return m_owner.Params.Output[index];
        }

        /// <summary>False, with Grasshopper's warning on a required input, when the input holds no data.</summary>
        private bool HasData(IGH_Param p)
        {
            if (p.VolatileDataCount > 0)
                return true;
            if (!p.Optional)
                m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            var p = Input(index);
            if (!HasData(p))
                return false;
            var items = BranchOf(p, m_branch);
            if (items == null || items.Count == 0)
                return false;
            object item = items[Math.Min(m_item, items.Count - 1)];
            if (item == null)
                return false;
            if (!TryCast(item, out T value))
                return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var p = Input(index);
            if (!HasData(p))
                return false;
            var items = BranchOf(p, m_branch);
            if (items == null)
                return false;
            bool ok = true;
            foreach (object item in items)
            {
                if (item == null)
                {
                    if (default(T) == null)
                        list.Add(default);
                    continue;
                }
                if (TryCast(item, out T value))
                    list.Add(value);
                else
                    ok = false;
            }
            return ok;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var p = Input(index);
            tree = new GH_Structure<T>();
            if (!HasData(p))
                return false;
            bool ok = true;
            var source = p.VolatileData;
            foreach (var path in source.Paths)
            {
                var branch = tree.EnsurePath(path);
                foreach (object item in source.get_Branch(path))
                {
                    if (item == null)
                        branch.Add(default);
                    else if (TryCast(item, out T value))
                        branch.Add(value);
                    else
                        ok = false;
                }
            }
            return ok;
        }

        public bool SetData(int paramIndex, object data)
        {
            var p = Output(paramIndex);
            var path = OutputPath();
            int at = p.VolatileData.get_Branch(path)?.Count ?? 0;
            p.AddVolatileData(path, at, data);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable data)
        {
            Output(paramIndex).AddVolatileDataList(OutputPath(), data);
            return true;
        }

        /// <summary>
        /// Grasshopper's read cast: the item itself when it is a T; else the goo's CastTo; else
        /// T's own CastFrom when T is a goo type; else the kernel's value conversions.
        /// A failure adds an "Invalid cast" error.
        /// </summary>
        private bool TryCast<T>(object item, out T value)
        {
            if (item is T same)
            {
                value = same;
                return true;
            }
            if (item is IGH_Goo goo && goo.CastTo(out value))
                return true;
            if (GH_TypeConversion.TryConvert(item, typeof(T), out object converted))
            {
                value = (T)converted;
                return true;
            }
            string from = GH_TypeConversion.ToGoo(item).TypeName;
            m_owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Invalid cast: {from} \u00bb {typeof(T).Name}");
            value = default;
            return false;
        }
    }
}
