/*
 * Base for volume components that take a list of scalar volumes and produce one volume. All four
 * registration overrides are sealed. The base inputs get the list parameter after whatever
 * BaseObsariaComponent registers, the base outputs get the single volume, and RegisterInputParams
 * and RegisterOutputParams only forward to the base, so subclasses cannot change this layout.
 */
namespace Obsaria
{
    public abstract class VolumeLISOComponent : BaseObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.tertiary;

        public VolumeLISOComponent(string name, string nickname, string description, string subcategory, ComponentType componentType)
            : base(name, nickname, description, subcategory, componentType) { }

        protected sealed override void RegisterBaseInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            // List access hands SolveInstance all connected volumes in one call rather than one
            // call per item.
            pManager.AddParameter(new VolumeParam(), "Scalar Volumes", "S", "The input scalar volumes.", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected sealed override void RegisterBaseOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The output volume.", Grasshopper.Kernel.GH_ParamAccess.item);
        }

        protected sealed override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            // Sealed and only forwarding, so no subclass can add inputs here.
            base.RegisterInputParams(pManager);
        }

        protected sealed override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }
    }
}
