using Grasshopper.Kernel;

using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Abstract base class for single-input single-output volume components.
    /// </summary>
    public abstract class VolumeSISOComponent : BaseObsariaComponent
    {
        /// <summary>
        /// Exposure tier sets this component's group in the ribbon tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        // -1 when the component does not use the mask inputs.
        private int _maskInputIndex = -1;

        public VolumeSISOComponent(string name, string nickname, string description, string subcategory, ComponentType componentType, string iconString)
            : base(name, nickname, description, subcategory, componentType, iconString)
        { }

        public VolumeSISOComponent(string name, string nickname, string description, string subcategory, ComponentType componentType)
            : base(name, nickname, description, subcategory, componentType)
        { }

        /// <summary>
        /// Sealed so every SISO component keeps exactly one volume input and one volume output
        /// first.
        /// </summary>
        protected sealed override void RegisterBaseInputParams(GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterBaseInputParams(pManager);
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The input scalar volume.", GH_ParamAccess.item);
        }

        protected sealed override void RegisterBaseOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterBaseOutputParams(pManager);
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The output volume.", GH_ParamAccess.item);
        }

        protected sealed override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            base.RegisterInputParams(pManager);
        }

        protected sealed override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            base.RegisterOutputParams(pManager);
        }

        /// <summary>
        /// Registers the three optional mask inputs (volume + remap range + invert) consumed
        /// by <see cref="ReadMaskInputs"/>. Call it where the component's params are registered;
        /// the indices are captured in the order the inputs are added here.
        /// </summary>
        protected void RegisterMaskInputs(GH_Component.GH_InputParamManager pManager)
        {
            // The mask input must be added first: ReadMaskInputs reads range and invert at +1 and
            // +2 from it.
            int maskIndex = pManager.AddParameter(new VolumeParam(), "Mask", "M", "Optional volume mask: where (and how strongly) the filter applies. Build it from a region or falloff field with 'From Field'. Unconnected = the filter applies everywhere.", GH_ParamAccess.item);
            pManager[maskIndex].Optional = true;
            _maskInputIndex = maskIndex;

            // Default 0..1 means the mask value is used as strength directly.
            int rangeIndex = pManager.AddIntervalParameter("Mask Range", "Rg", "Mask values mapped to 0..1 strength: at Min the filter is off, at Max it applies fully, blended in between.", GH_ParamAccess.item, new Interval(0, 1));
            pManager[rangeIndex].Optional = true;

            int invertIndex = pManager.AddBooleanParameter("Invert", "Iv", "Invert the mask, so the filter applies where it otherwise would not.", GH_ParamAccess.item, false);
            pManager[invertIndex].Optional = true;
        }

        /// <summary>
        /// Reads the optional mask inputs. Returns the mask volume, or null when it is
        /// unconnected or the component did not register mask inputs.
        /// </summary>
        protected Volume ReadMaskInputs(IGH_DataAccess DA, out float min, out float max, out bool invert)
        {
            // Without registered mask inputs the neutral defaults are returned and no input index
            // is read.
            if (_maskInputIndex < 0)
            {
                min = 0.0f;
                max = 1.0f;
                invert = false;

                return null;
            }

            Volume maskVolume = null;
            DA.GetData(_maskInputIndex, ref maskVolume);

            // Kept at 0..1 if the range input has no data.
            Interval range = new Interval(0.0, 1.0);
            DA.GetData(_maskInputIndex + 1, ref range);
            // Min and Max are taken from the Interval, so a reversed range like (1, 0) still comes
            // back as 0 and 1.
            min = (float)range.Min;
            max = (float)range.Max;

            invert = false;
            DA.GetData(_maskInputIndex + 2, ref invert);

            // A connected mask with an empty range gets a warning.
            if (maskVolume != null && !(min < max))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mask is connected but its range is empty (Min == Max); the mask is ignored.");
            }

            return maskVolume;
        }
    }
}
