// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The base of components and parameters: solution phase, runtime messages, expiry.
using System.Collections.Generic;
using System.Linq;

namespace Grasshopper.Kernel
{
    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> m_messages =
            new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected GH_ActiveObject(GH_InstanceDescription tag) : base(tag) { }

        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;

        /// <summary>Records a message; the same message at the same level is kept once.</summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            var entry = new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text);
            lock (m_messages)
            {
                if (!m_messages.Contains(entry))
                    m_messages.Add(entry);
            }
        }

        public void ClearRuntimeMessages()
        {
            lock (m_messages)
                m_messages.Clear();
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (m_messages)
                return m_messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        /// <summary>The most severe level among the recorded messages.</summary>
        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                lock (m_messages)
                    return m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.Key);
            }
        }

        public virtual void ComputeData()
        {
            Phase = GH_SolutionPhase.Computed;
        }

        public virtual void ClearData()
        {
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Blank;
        }

        /// <summary>Clears this object's solution and that of everything downstream of it.</summary>
        public override void ExpireSolution(bool recompute)
        {
            ClearData();
            foreach (var recipient in DownstreamObjects())
            {
                if (recipient is GH_ActiveObject active && active.Phase != GH_SolutionPhase.Blank)
                    active.ExpireSolution(false);
            }
            base.ExpireSolution(recompute);
        }

        /// <summary>The top-level objects that read this object's output.</summary>
        internal virtual IEnumerable<GH_DocumentObject> DownstreamObjects() => Enumerable.Empty<GH_DocumentObject>();
    }
}
