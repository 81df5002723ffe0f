// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The goo interfaces and base classes: every value on a wire is wrapped in an IGH_Goo.
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Unlike Grasshopper's IGH_Goo, this interface has no IsValidWhyNot or EmitProxy member.
    /// </summary>
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    /// <summary>
    /// Unlike Grasshopper's IGH_GeometricGoo, this interface has none of the referenced-geometry
    /// members, such as ReferenceID, IsReferencedGeometry, LoadGeometry and ClearCaches.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        IGH_GeometricGoo DuplicateGeometry();
        BoundingBox GetBoundingBox(Transform xform);
        IGH_GeometricGoo Transform(Transform xform);
        IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }

        protected GH_Goo(T internal_data)
        {
            m_value = internal_data;
        }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public virtual bool IsValid => m_value != null;

        public abstract string TypeName { get; }

        public abstract string TypeDescription { get; }

        public abstract IGH_Goo Duplicate();

        public abstract override string ToString();

        /// <summary>The base accepts only a T (or a goo holding one).</summary>
        public virtual bool CastFrom(object source)
        {
            if (source is IGH_Goo goo && !(source is T))
                source = goo.ScriptVariable();
            if (source is T value)
            {
                m_value = value;
                return true;
            }
            return false;
        }

        /// <summary>The base hands out the value when Q is T or one of its bases.</summary>
        public virtual bool CastTo<Q>(out Q target)
        {
            if (m_value is Q q)
            {
                target = q;
                return true;
            }
            target = default;
            return false;
        }

        public virtual object ScriptVariable() => m_value;

        public virtual bool Write(GH_IWriter writer) => true;

        public virtual bool Read(GH_IReader reader) => true;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }

        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }

        public abstract BoundingBox Boundingbox { get; }

        public abstract IGH_GeometricGoo DuplicateGeometry();

        public override IGH_Goo Duplicate() => DuplicateGeometry();

        public abstract BoundingBox GetBoundingBox(Transform xform);

        public abstract IGH_GeometricGoo Transform(Transform xform);

        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }
}
