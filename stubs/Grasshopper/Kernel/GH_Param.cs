// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// Parameters: they hold a data tree of goo (VolatileData), take data from their sources,
// and convert whatever is stored into them to their goo type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Param : IGH_DocumentObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        Type Type { get; }
        string TypeName { get; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
        void ClearData();
        void CollectData();
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PreviewSource where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        private readonly List<IGH_Param> m_sources = new List<IGH_Param>();
        private readonly List<IGH_Param> m_recipients = new List<IGH_Param>();

        protected GH_Param(GH_InstanceDescription tag) : base(tag) { }

        protected GH_Param(GH_InstanceDescription tag, GH_ParamAccess access) : base(tag)
        {
            Access = access;
        }

        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;

        public bool Optional { get; set; }

        public Type Type => typeof(T);

        /// <summary>The goo's own type name for the kernel's goo types, else the class name.</summary>
        public string TypeName =>
            typeof(T).Assembly == typeof(GH_Param<T>).Assembly && !typeof(T).IsAbstract && !typeof(T).IsInterface
                ? ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName
                : typeof(T).Name;

        public GH_Structure<T> VolatileData => m_data;

        IGH_Structure IGH_Param.VolatileData => m_data;

        public int VolatileDataCount => m_data.DataCount;

        public IList<IGH_Param> Sources => m_sources;

        public int SourceCount => m_sources.Count;

        public IList<IGH_Param> Recipients => m_recipients;

        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || m_sources.Contains(source))
                return;
            m_sources.Add(source);
            if (!source.Recipients.Contains(this))
                source.Recipients.Add(this);
        }

        public void RemoveAllSources()
        {
            foreach (var source in m_sources)
                source.Recipients.Remove(this);
            m_sources.Clear();
        }

        public override void CreateAttributes() => m_attributes = new GH_ObjectAttributes(this);

        /// <summary>
        /// Stores one item at <paramref name="index"/> of the branch at <paramref name="path"/>
        /// (the branch grows with nulls as needed), converted to this parameter's goo type.
        /// </summary>
        public void AddVolatileData(GH_Path path, int index, object data)
        {
            var branch = m_data.EnsurePath(path);
            while (branch.Count <= index)
                branch.Add(null);
            branch[index] = Convert(data);
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            var branch = m_data.EnsurePath(path);
            if (list == null)
                return;
            foreach (object item in list)
                branch.Add(Convert(item));
        }

        /// <summary>Clears the data, the messages and the phase.</summary>
        public override void ClearData()
        {
            m_data.Clear();
            base.ClearData();
        }

        /// <summary>
        /// With sources, the data becomes a copy of theirs (converted to T). Without sources the
        /// data set by hand stays; when there is none, <see cref="CollectVolatileData_Custom"/> supplies it.
        /// </summary>
        public virtual void CollectData()
        {
            Phase = GH_SolutionPhase.Collecting;
            if (m_sources.Count > 0)
            {
                m_data.Clear();
                foreach (var source in m_sources)
                {
                    var tree = source.VolatileData;
                    foreach (var path in tree.Paths)
                    {
                        var branch = m_data.EnsurePath(path);
                        foreach (object item in tree.get_Branch(path))
                            branch.Add(Convert(item));
                    }
                }
            }
            else if (m_data.DataCount == 0)
            {
                CollectVolatileData_Custom();
            }
            // The collected data goes straight to Collected here. Grasshopper first applies the
            // parameter's reverse, simplify and flatten or graft settings to it, and this
            // parameter has none of those settings.
            Phase = GH_SolutionPhase.Collected;
        }

        /// <summary>Data for a parameter without sources; plain parameters have none.</summary>
        protected virtual void CollectVolatileData_Custom() { }

        public override void ExpireSolution(bool recompute)
        {
            // A parameter on a component expires the component with it.
            if (m_owner != null)
            {
                ClearData();
                m_owner.ExpireSolution(recompute);
                return;
            }
            base.ExpireSolution(recompute);
        }

        internal override IEnumerable<GH_DocumentObject> DownstreamObjects()
        {
            foreach (var recipient in m_recipients)
                if (recipient is GH_DocumentObject obj)
                    yield return obj.TopLevelObject;
        }

        /// <summary>
        /// Grasshopper's storage cast: a T is kept; anything else goes into a new T through
        /// CastFrom (a goo source also through the value it holds), or the source goo's CastTo.
        /// What cannot be converted is stored as null with an error on this parameter.
        /// </summary>
        internal T Convert(object data)
        {
            if (data == null)
                return null;
            if (data is T same)
                return same;
            if (typeof(T).IsAbstract || typeof(T).IsInterface)
            {
                if (GH_TypeConversion.ToGoo(data) is T wrapped)
                    return wrapped;
            }
            else if (GH_TypeConversion.TryCreateGoo(typeof(T), data, out IGH_Goo made))
            {
                return (T)made;
            }
            if (data is IGH_Goo goo && goo.CastTo(out T cast) && cast != null)
                return cast;

            string from = GH_TypeConversion.ToGoo(data).TypeName;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {from} to {TypeName}");
            return null;
        }

        public BoundingBox Preview_ComputeClippingBox()
        {
            var box = BoundingBox.Empty;
            foreach (var item in m_data.AllData(true))
            {
                BoundingBox b;
                if (item is IGH_PreviewData preview)
                    b = preview.ClippingBox;
                else if (item is IGH_GeometricGoo geometric)
                    b = geometric.Boundingbox;
                else
                    continue;
                if (!b.IsValid)
                    continue;
                box = box.IsValid ? BoundingBox.Union(box, b) : b;
            }
            return box;
        }

        public void Preview_DrawMeshes(IGH_PreviewArgs args)
        {
            var meshArgs = new GH_PreviewMeshArgs(args.Viewport, args.Display,
                Attributes.Selected ? args.ShadeMaterial_Selected : args.ShadeMaterial);
            foreach (var item in m_data.AllData(true))
                if (item is IGH_PreviewData preview)
                    preview.DrawViewportMeshes(meshArgs);
        }

        public void Preview_DrawWires(IGH_PreviewArgs args)
        {
            var wireArgs = new GH_PreviewWireArgs(args.Viewport, args.Display,
                Attributes.Selected ? args.WireColour_Selected : args.WireColour, args.DefaultCurveThickness);
            foreach (var item in m_data.AllData(true))
                if (item is IGH_PreviewData preview)
                    preview.DrawViewportWires(wireArgs);
        }

        BoundingBox IGH_PreviewSource.ClippingBox => Preview_ComputeClippingBox();
        void IGH_PreviewSource.DrawMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
        void IGH_PreviewSource.DrawWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> m_persistent = new GH_Structure<T>();

        protected GH_PersistentParam(GH_InstanceDescription tag) : base(tag) { }

        public GH_Structure<T> PersistentData => m_persistent;

        public int PersistentDataCount => m_persistent.DataCount;

        /// <summary>Replaces the persistent data with the values, converted to T, under {0}.</summary>
        public void SetPersistentData(params object[] values)
        {
            m_persistent.Clear();
            var branch = m_persistent.EnsurePath(new GH_Path(0));
            if (values == null)
                return;
            foreach (object value in values)
                branch.Add(Convert(value));
        }

        /// <summary>Without sources, the persistent data flows on as volatile data.</summary>
        protected override void CollectVolatileData_Custom()
        {
            foreach (var path in m_persistent.Paths)
                m_data.AppendRange(m_persistent.get_Branch(path), path);
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);

        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            var single = Menu_CustomSingleValueItem();
            if (single != null)
                menu.Items.Add(single);
            else
                Menu_AppendItem(menu, "Set one " + Name, (s, e) => PromptOne());
            Menu_AppendPromptMore(menu);
            Menu_AppendManageCollection(menu);
            Menu_AppendSeparator(menu);
            Menu_AppendInternaliseData(menu);
            Menu_AppendExtractParameter(menu);
        }

        protected virtual ToolStripMenuItem Menu_CustomSingleValueItem() => null;

        protected virtual void Menu_AppendPromptMore(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Set multiple " + Name, (s, e) => PromptMore());

        /// <summary>
        /// This item is added disabled and with no action here. In Grasshopper it opens an editor
        /// for the parameter's persistent values.
        /// </summary>
        protected virtual void Menu_AppendManageCollection(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Manage " + Name + " collection", null, false, false);

        protected virtual void Menu_AppendInternaliseData(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Internalise data", (s, e) => InternaliseData(), SourceCount > 0, false);

        /// <summary>
        /// This item is disabled and has no action here. In Grasshopper it places a new free
        /// parameter on the canvas and wires it in as this one's source.
        /// </summary>
        protected virtual void Menu_AppendExtractParameter(ToolStripDropDown menu) =>
            Menu_AppendItem(menu, "Extract parameter", null, false, false);

        private void PromptOne()
        {
            T value = null;
            if (Prompt_Singular(ref value) != GH_GetterResult.success)
                return;
            SetPersistentData(value);
            ExpireSolution(true);
        }

        private void PromptMore()
        {
            var values = new List<T>();
            if (Prompt_Plural(ref values) != GH_GetterResult.success)
                return;
            SetPersistentData(values.ToArray());
            ExpireSolution(true);
        }

        /// <summary>The current data becomes persistent and the wires are removed.</summary>
        private void InternaliseData()
        {
            m_persistent.Clear();
            foreach (var path in m_data.Paths)
                m_persistent.AppendRange(m_data.get_Branch(path), path);
            RemoveAllSources();
            ExpireSolution(true);
        }
    }
}
