// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// Components: the parameter server, the input/output managers that fill it, and the solve
// loop that runs SolveInstance once per iteration over the input data.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component m_owner;

        internal GH_ComponentParamServer(GH_Component owner)
        {
            m_owner = owner;
        }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();

        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param) => Register(Input, new_param, Input.Count);

        public bool RegisterOutputParam(IGH_Param new_param) => Register(Output, new_param, Output.Count);

        public bool UnregisterInputParameter(IGH_Param param) => Unregister(Input, param);

        /// <summary>Nothing is laid out here, so there is nothing to refresh.</summary>
        public void OnParametersChanged() { }

        private bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param == null || list.Contains(param))
                return false;
            if (param is GH_DocumentObject obj)
                obj.m_owner = m_owner;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), param);
            return true;
        }

        private static bool Unregister(List<IGH_Param> list, IGH_Param param)
        {
            if (!list.Remove(param))
                return false;
            param.RemoveAllSources();
            foreach (var recipient in new List<IGH_Param>(param.Recipients))
                recipient.Sources.Remove(param);
            param.Recipients.Clear();
            if (param is GH_DocumentObject obj)
                obj.m_owner = null;
            return true;
        }
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        private readonly GH_ComponentParamServer m_params;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            m_params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params => m_params;

        public string Message { get; set; }

        public bool Hidden { get; set; }

        public virtual bool IsPreviewCapable
        {
            get
            {
                foreach (var p in m_params.Output)
                    if (typeof(Types.IGH_GeometricGoo).IsAssignableFrom(p.Type) || typeof(IGH_PreviewData).IsAssignableFrom(p.Type))
                        return true;
                return false;
            }
        }

        public virtual BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var p in m_params.Output)
                {
                    if (!(p is IGH_PreviewSource source))
                        continue;
                    var b = source.ClippingBox;
                    if (b.IsValid)
                        box = box.IsValid ? BoundingBox.Union(box, b) : b;
                }
                return box;
            }
        }

        public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Hidden)
                return;
            foreach (var p in m_params.Output)
                (p as IGH_PreviewSource)?.DrawMeshes(args);
        }

        public virtual void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden)
                return;
            foreach (var p in m_params.Output)
                (p as IGH_PreviewSource)?.DrawWires(args);
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        /// <summary>
        /// Unlike Grasshopper, which gives components their own component attributes, this stub
        /// gives them the plain default box, which draws only the nickname.
        /// </summary>
        public override void CreateAttributes() => m_attributes = new GH_ObjectAttributes(this);

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            AppendAdditionalComponentMenuItems(menu);
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        /// <summary>Clears the outputs, the messages and the phase; inputs keep their data.</summary>
        public override void ClearData()
        {
            foreach (var p in m_params.Output)
                p.ClearData();
            base.ClearData();
        }

        /// <summary>
        /// Collects the inputs, clears the outputs, and calls SolveInstance once per iteration
        /// (longest list over item inputs, branch by branch), appending to the outputs.
        /// A required input without data stops the solve with a warning, as in Grasshopper.
        /// </summary>
        public override void ComputeData()
        {
            // Unlike Grasshopper, which calls the protected virtual BeforeSolveInstance and
            // AfterSolveInstance around the iterations, this stub declares and calls neither hook.
            Phase = GH_SolutionPhase.Collecting;
            ClearRuntimeMessages();
            foreach (var p in m_params.Input)
                p.CollectData();

            Phase = GH_SolutionPhase.Computing;
            foreach (var p in m_params.Output)
                p.ClearData();

            bool missing = false;
            foreach (var p in m_params.Input)
            {
                if (!p.Optional && p.VolatileDataCount == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                    missing = true;
                }
            }

            if (!missing)
            {
                var iterator = new GH_StructureIterator(this, false);
                while (iterator.MoveNext())
                {
                    try
                    {
                        SolveInstance(iterator);
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                    }
                }
            }

            foreach (var p in m_params.Output)
                if (p is GH_ActiveObject output)
                    output.Phase = GH_SolutionPhase.Computed;
            Phase = GH_SolutionPhase.Computed;
        }

        internal override IEnumerable<GH_DocumentObject> DownstreamObjects()
        {
            foreach (var p in m_params.Output)
                foreach (var recipient in p.Recipients)
                    if (recipient is GH_DocumentObject obj)
                        yield return obj.TopLevelObject;
        }

        public class GH_InputParamManager
        {
            private readonly GH_Component m_owner;

            internal GH_InputParamManager(GH_Component owner)
            {
                m_owner = owner;
            }

            public IGH_Param this[int index] => m_owner.Params.Input[index];

            public void AddParameter(IGH_Param parameter) => m_owner.Params.RegisterInputParam(parameter);

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                m_owner.Params.RegisterInputParam(parameter);
                return m_owner.Params.Input.IndexOf(parameter);
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
                WithDefault(new Param_Boolean(), name, nickname, description, access, @default);

            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Box(), name, nickname, description, access);

            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Curve(), name, nickname, description, access);

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_GenericObject(), name, nickname, description, access);

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Integer(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) =>
                WithDefault(new Param_Integer(), name, nickname, description, access, @default);

            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access, Interval @default) =>
                WithDefault(new Param_Interval(), name, nickname, description, access, @default);

            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access, Line @default) =>
                WithDefault(new Param_Line(), name, nickname, description, access, @default);

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Mesh(), name, nickname, description, access);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Number(), name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
                WithDefault(new Param_Number(), name, nickname, description, access, @default);

            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) =>
                WithDefault(new Param_Plane(), name, nickname, description, access, @default);

            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Point(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) =>
                WithDefault(new Param_Point(), name, nickname, description, access, @default);

            public int AddRectangleParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Rectangle(), name, nickname, description, access);

            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Surface(), name, nickname, description, access);

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) =>
                WithDefault(new Param_String(), name, nickname, description, access, @default);

            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Transform(), name, nickname, description, access);

            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Vector(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) =>
                WithDefault(new Param_Vector(), name, nickname, description, access, @default);

            private int WithDefault<TGoo>(GH_PersistentParam<TGoo> parameter, string name, string nickname, string description,
                GH_ParamAccess access, object @default) where TGoo : class, Types.IGH_Goo
            {
                int index = AddParameter(parameter, name, nickname, description, access);
                parameter.SetPersistentData(@default);
                return index;
            }
        }

        /// <summary>
        /// This stub offers only the six typed adders below. Grasshopper's output manager also has
        /// others, such as AddPointParameter, AddIntegerParameter, AddBooleanParameter and
        /// AddGenericParameter.
        /// </summary>
        public class GH_OutputParamManager
        {
            private readonly GH_Component m_owner;

            internal GH_OutputParamManager(GH_Component owner)
            {
                m_owner = owner;
            }

            public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
            {
                parameter.Name = name;
                parameter.NickName = nickname;
                parameter.Description = description;
                parameter.Access = access;
                m_owner.Params.RegisterOutputParam(parameter);
                return m_owner.Params.Output.IndexOf(parameter);
            }

            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Box(), name, nickname, description, access);

            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Curve(), name, nickname, description, access);

            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Mesh(), name, nickname, description, access);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Number(), name, nickname, description, access);

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(), name, nickname, description, access);

            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Vector(), name, nickname, description, access);
        }
    }

    /// <summary>What a component's preview reads from its output parameters.</summary>
    internal interface IGH_PreviewSource
    {
        BoundingBox ClippingBox { get; }
        void DrawMeshes(IGH_PreviewArgs args);
        void DrawWires(IGH_PreviewArgs args);
    }
}
