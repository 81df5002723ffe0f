/*
 * Subtracts one vector volume from another voxel by voxel, through A's Subtract method with B as
 * the argument, and outputs the difference as a new vector volume. Both inputs must be present and
 * valid, or a warning is raised and nothing is output. Grids that VoxelMatch reports as mismatched
 * only earn a remark, so the subtraction still runs.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
namespace Obsaria
{
    public class VectorVolume_Subtract : Obsaria.ObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.secondary;

        public VectorVolume_Subtract()
          : base("Subtract", "Subtract", "Subtracts one vector volume from another (A - B, per voxel).", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume A", "A", "The first vector volume.", GH_ParamAccess.item);
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume B", "B", "The vector volume to subtract.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "A - B.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo inputA = (VectorVolumeGoo)null;
            VectorVolumeGoo inputB = (VectorVolumeGoo)null;
            // If either input delivers no data, the solve returns without a message, before
            // validity is checked.
            if (!DA.GetData<VectorVolumeGoo>(0, ref inputA) || !DA.GetData<VectorVolumeGoo>(1, ref inputB))
                return;
            if ((inputA != null ? inputA.Value : (VectorVolume)null) == null || !inputA.Value.IsValid || (inputB != null ? inputB.Value : (VectorVolume)null) == null || !inputB.Value.IsValid)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
            }
            else
            {
                // A null result means the grids match; otherwise its text is passed on unchanged
                // as the remark.
                string str = VoxelMatch.Mismatch(inputA.Value, inputB.Value);
                if (str != null)
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, str);
                // Operand order matters: swapping inputA and inputB here would return B − A.
                DA.SetData(0, (object)new VectorVolumeGoo(inputA.Value.Subtract(inputB.Value)));
            }
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-100A-4C3B-9E6A-2F1B4D8C100A");
    }
}
