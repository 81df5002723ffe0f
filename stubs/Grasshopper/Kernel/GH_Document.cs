// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The document: holds objects, solves them in wire order, runs scheduled solutions; and the
// server that keeps the open documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Grasshopper.Kernel
{
    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(GH_Document document, IEnumerable<IGH_DocumentObject> objects)
        {
            Document = document;
            Objects = new List<IGH_DocumentObject>(objects).AsReadOnly();
        }

        public GH_Document Document { get; }

        public IList<IGH_DocumentObject> Objects { get; }
    }

    public class GH_Document
    {
        public delegate void GH_ScheduleDelegate(GH_Document doc);

        public delegate void ObjectsAddedEventHandler(object sender, GH_DocObjectEventArgs e);

        public event ObjectsAddedEventHandler ObjectsAdded;

        private readonly List<IGH_DocumentObject> m_objects = new List<IGH_DocumentObject>();
        private readonly List<GH_ScheduleDelegate> m_scheduled = new List<GH_ScheduleDelegate>();
        private readonly object m_solveLock = new object();
        private Timer m_scheduleTimer;

        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();

        /// <summary>Adds a top-level object and raises <see cref="ObjectsAdded"/>; nothing is solved yet.</summary>
        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || m_objects.Contains(obj))
                return false;
            m_objects.Add(obj);
            if (obj is GH_DocumentObject docObject)
            {
                docObject.m_document = this;
                docObject.AddedToDocument(this);
            }
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, new[] { obj }));
            return true;
        }

        /// <summary>
        /// Runs the scheduled callbacks, then solves every object that is not computed: the
        /// objects feeding a component's inputs (or a parameter) are solved before it.
        /// </summary>
        public void NewSolution(bool expireAllObjects)
        {
            lock (m_solveLock)
            {
                GH_ScheduleDelegate[] due;
                lock (m_scheduled)
                {
                    due = m_scheduled.ToArray();
                    m_scheduled.Clear();
                }
                foreach (var callback in due)
                    callback(this);

                if (expireAllObjects)
                {
                    foreach (var obj in m_objects)
                        if (obj is GH_ActiveObject active)
                            active.ClearData();
                }

                var visiting = new HashSet<GH_DocumentObject>();
                foreach (var obj in m_objects)
                    if (obj is GH_ActiveObject active)
                        Solve(active, visiting);
            }
        }

        private static void Solve(GH_ActiveObject obj, HashSet<GH_DocumentObject> visiting)
        {
            if (obj.Phase == GH_SolutionPhase.Computed || !visiting.Add(obj))
                return;

            var inputs = obj is GH_Component component
                ? (IEnumerable<IGH_Param>)component.Params.Input
                : obj is IGH_Param param ? new[] { param } : new IGH_Param[0];
            foreach (var input in inputs)
                foreach (var source in input.Sources)
                    if (source is GH_DocumentObject sourceObject && sourceObject.TopLevelObject is GH_ActiveObject upstream)
                        Solve(upstream, visiting);

            try
            {
                if (obj is IGH_Param floating)
                    floating.CollectData();
                obj.ComputeData();
            }
            catch (Exception ex)
            {
                obj.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                obj.Phase = GH_SolutionPhase.Failed;
            }
        }

        /// <summary>
        /// Runs the callback, then a solution, after <paramref name="delay"/> milliseconds (on the
        /// scheduling thread's synchronisation context when it has one, such as a WinForms UI
        /// thread), or earlier when a solution starts first.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            var context = SynchronizationContext.Current;
            lock (m_scheduled)
            {
                if (callback != null)
                    m_scheduled.Add(callback);
                m_scheduleTimer?.Dispose();
                m_scheduleTimer = new Timer(_ =>
                {
                    if (context != null)
                        context.Post(__ => NewSolution(false), null);
                    else
                        NewSolution(false);
                }, null, Math.Max(0, delay), Timeout.Infinite);
            }
        }
    }

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);

        public event DocumentAddedEventHandler DocumentAdded;

        private readonly List<GH_Document> m_documents = new List<GH_Document>();

        public void AddDocument(GH_Document document)
        {
            if (document == null || m_documents.Contains(document))
                return;
            m_documents.Add(document);
            DocumentAdded?.Invoke(this, document);
        }

        public IEnumerator<GH_Document> GetEnumerator() => new List<GH_Document>(m_documents).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
