// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// Plug-in loading: the assembly's GH_AssemblyInfo, its GH_AssemblyPriority classes, and every
// document object type it exports, registered as an object proxy.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Grasshopper.Kernel
{
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        GH_InstanceDescription Desc { get; }
        GH_Exposure Exposure { get; }
        Type Type { get; }
        IGH_DocumentObject CreateInstance();
    }

    internal sealed class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(IGH_DocumentObject prototype)
        {
            Guid = prototype.ComponentGuid;
            Desc = new GH_InstanceDescription(prototype.Name, prototype.NickName, prototype.Description, prototype.Category, prototype.SubCategory);
            Exposure = prototype.Exposure;
            Type = prototype.GetType();
        }

        public Guid Guid { get; }
        public GH_InstanceDescription Desc { get; }
        public GH_Exposure Exposure { get; }
        public Type Type { get; }

        public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type);
    }

    public class GH_ComponentServer
    {
        private readonly List<GH_AssemblyInfo> m_libraries = new List<GH_AssemblyInfo>();
        private readonly List<IGH_ObjectProxy> m_proxies = new List<IGH_ObjectProxy>();
        private readonly Dictionary<string, Bitmap> m_categoryIcons = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public IList<GH_AssemblyInfo> Libraries => m_libraries.AsReadOnly();

        public IList<IGH_ObjectProxy> ObjectProxies => m_proxies.AsReadOnly();

        /// <summary>
        /// Reads the assembly's GH_AssemblyInfo, runs each GH_AssemblyPriority.PriorityLoad (an
        /// Abort stops the load), then registers every public, concrete document object type
        /// with a public parameterless constructor. A type whose constructor throws is reported
        /// and skipped. False when the load was aborted.
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            bool Creatable(Type t) => !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null;

            foreach (var t in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && Creatable(t)))
                m_libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(t));

            foreach (var t in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t) && Creatable(t)))
            {
                var priority = (GH_AssemblyPriority)Activator.CreateInstance(t);
                if (priority.PriorityLoad() == GH_LoadingInstruction.Abort)
                    return false;
            }

            foreach (var t in types.Where(t => (t.IsPublic || t.IsNestedPublic) && typeof(IGH_DocumentObject).IsAssignableFrom(t) && Creatable(t)))
            {
                IGH_DocumentObject prototype;
                try
                {
                    prototype = (IGH_DocumentObject)Activator.CreateInstance(t);
                }
                catch (TargetInvocationException ex)
                {
                    Rhino.RhinoApp.WriteLine($"Object {t.FullName} could not be created: {ex.InnerException?.Message}");
                    continue;
                }
                if (m_proxies.Any(p => p.Guid == prototype.ComponentGuid))
                {
                    Rhino.RhinoApp.WriteLine($"Object {t.FullName} has the id {prototype.ComponentGuid} of an object already loaded.");
                    continue;
                }
                m_proxies.Add(new GH_ObjectProxy(prototype));
            }
            return true;
        }

        /// <summary>A new instance of the registered object with this id, or null.</summary>
        public IGH_DocumentObject EmitObject(Guid id) =>
            m_proxies.FirstOrDefault(p => p.Guid == id)?.CreateInstance();

        public void AddCategoryIcon(string category, Bitmap icon) => m_categoryIcons[category] = icon;

        public Bitmap GetCategoryIcon(string category) =>
            m_categoryIcons.TryGetValue(category, out Bitmap icon) ? icon : null;
    }
}
