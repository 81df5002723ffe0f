/*
 * Base for volume components that take two scalar volumes, A and B, and produce one volume. All
 * four registration overrides are sealed. A and B are added after whatever BaseObsariaComponent
 * registers, and RegisterInputParams and RegisterOutputParams only forward to the base, so this
 * input and output layout is fixed for every subclass.
 */
namespace Obsaria
{
    public abstract class VolumeTISOComponent : BaseObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.tertiary;

        public VolumeTISOComponent(string name, string nickname, string description, string subcategory, ComponentType componentType)
            : base(name, nickname, description, subcategory, componentType) { }

        protected sealed override void RegisterBaseInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            // A is added before B, so it takes the lower input index; swapping these lines changes
            // which volume subclasses read as the first operand.
            pManager.AddParameter(new VolumeParam(), "Scalar Volume A", "A", "The first scalar volume.", Grasshopper.Kernel.GH_ParamAccess.item);
            // Unlike the binary math base, B is not marked optional here.
            pManager.AddParameter(new VolumeParam(), "Scalar Volume B", "B", "The second scalar volume.", Grasshopper.Kernel.GH_ParamAccess.item);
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
