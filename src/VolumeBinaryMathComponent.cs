/*
 * Base for components that combine scalar volume A with either volume B or, when B is absent, the
 * number C. Subclasses supply only the two combine operations and optionally the constant's
 * default. SolveInstance reads the inputs, picks which operation to call, and wraps the result as
 * VolumeGoo. A voxel-size mismatch between A and B is reported as a remark and does not stop the
 * combine.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    /// <summary>
    /// Abstract base class for binary math components operating on two volumes, or a volume and a constant.
    /// </summary>
    public abstract class VolumeBinaryMathComponent : ObsariaComponent
    {
        /// <summary>
        /// Called only when B is present; the two volumes arrive as read, possibly with different
        /// voxel sizes.
        /// </summary>
        protected abstract Volume CombineVolumes(Volume a, Volume b);

        protected abstract Volume CombineConstant(Volume a, float constant);

        protected VolumeBinaryMathComponent(string name, string nickname, string description)
            : base(name, nickname, description, "Obsaria", "3. Scalar Volume")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// The constant's default when no constant is supplied — typically a math operation's identity
        /// (0 for add/subtract, 1 for multiply/divide) so a component with only volume A wired just passes A through.
        /// </summary>
        protected virtual double DefaultConstant => 0.0;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume A", "A", "The scalar volume to operate on.", GH_ParamAccess.item);
            int bIndex = pManager.AddParameter(new VolumeParam(), "Scalar Volume B", "B", "Optional second scalar volume. If unconnected, the Constant is used.", GH_ParamAccess.item);
            pManager[bIndex].Optional = true;
            // Because the default comes from DefaultConstant, an unconnected C already carries the
            // operation's identity.
            pManager.AddNumberParameter("Constant", "C", "Constant operand, used when Scalar Volume B is unconnected. Defaults to the operation's identity, so an unconnected B leaves the volume unchanged.", GH_ParamAccess.item, DefaultConstant);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new VolumeParam(), "Scalar Volume", "S", "The result scalar volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Volume volA = null;
            if (!DA.GetData(0, ref volA) || volA == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid input.");
                return;
            }

            Volume volB = null;
            // A connected B whose value is null counts as absent, so the constant path is taken.
            bool hasB = DA.GetData(1, ref volB) && volB != null;

            double constant = DefaultConstant;
            // The return value is ignored: if nothing is read, constant keeps DefaultConstant.
            DA.GetData(2, ref constant);

            Volume result;
            if (hasB)
            {
                string mismatch = VoxelMatch.Mismatch(volA, volB);
                // Only a remark is raised here; the combine still runs on the mismatched pair.
                if (mismatch != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, mismatch);

                result = CombineVolumes(volA, volB);
            }
            else
            {
                // The constant is narrowed to float before being applied to every voxel operation
                // of the subclass.
                result = CombineConstant(volA, (float)constant);
            }

            DA.SetData(0, new VolumeGoo(result));
        }
    }
}
