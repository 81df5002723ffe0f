/*
 * Samples the gradient of a field on a regular grid spanning a box and packs the results into a
 * vector volume. The box's world-aligned bounds give the grid corners, and the voxel size sets how
 * many samples fit along each axis. Every grid point is evaluated in one EvaluateGradientAtPoints
 * call. The returned vectors go to the VectorVolume constructor with the counts and corners.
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
    public class VectorVolume_FromFieldGradient : Obsaria.ObsariaComponent
    {
        /// <summary>
        /// Sample counts above this only trigger a remark; sampling still goes ahead.
        /// </summary>
        private const long SampleCountWarningThreshold = 4000000;

        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.primary;

        public VectorVolume_FromFieldGradient()
          : base("Vector Volume From Field Gradient", "VectorVolFromFieldGrad", "Builds a vector volume from the gradient of a field, sampled over a box.", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new FieldParam(), "Field", "F", "The field whose gradient is sampled.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Voxel Size", "VS", "Voxel size.", GH_ParamAccess.item, 1.0);
            pManager.AddBoxParameter("Bounding Box", "B", "The region over which to sample the gradient.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The gradient vector volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo field = (FieldGoo)null;
            double voxelSize = 1.0;
            Box box = Box.Unset;
            // A missing field or voxel size ends the solve silently, while a bad box below gets an
            // explicit error.
            if (!DA.GetData<FieldGoo>(0, ref field) || (field != null ? field.Value : (Field)null) == null || !DA.GetData<double>(1, ref voxelSize))
                return;
            if (!DA.GetData<Box>(2, ref box) || !BoxInput.IsUsable(box))
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bounding Box is null, invalid, or degenerate (a linear/planar box with zero extent in some direction) — connect a box with volume.");
            }
            else
            {
                // The clamp keeps the divisions below from using a zero or negative size.
                voxelSize = Math.Max(voxelSize, 1E-06);
                BoundingBox boundingBox = box.BoundingBox;
                Vector3 min = new Vector3(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Min.Z);
                Vector3 max = new Vector3(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Max.Z);
                // Counts are grid points, not cells: a 10-unit span with voxel size 3 gives
                // round(3.33) + 1 = 4 points. The floor of 2 keeps both ends sampled and keeps the
                // step division below from dividing by zero.
                int countX = Math.Max(2, (int)Math.Round((double)((max.X - min.X) / voxelSize)) + 1);
                int countY = Math.Max(2, (int)Math.Round((double)((max.Y - min.Y) / voxelSize)) + 1);
                int countZ = Math.Max(2, (int)Math.Round((double)((max.Z - min.Z) / voxelSize)) + 1);
                // The product is taken in long so that very fine grids do not overflow int before
                // the threshold comparison.
                long sampleCount = (long)countX * (long)countY * (long)countZ;
                if (sampleCount > SampleCountWarningThreshold)
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, string.Format("Sampling {0:N0} gradient points; increase the voxel size or shrink the box to reduce this.", (object)sampleCount));
                // Steps are recomputed from the rounded count so the first and last samples land
                // exactly on min and max; in the 10-unit example the step becomes 10/3 ≈ 3.333
                // rather than 3.
                double stepX = (double)(max.X - min.X) / (double)(countX - 1);
                double stepY = (double)(max.Y - min.Y) / (double)(countY - 1);
                double stepZ = (double)(max.Z - min.Z) / (double)(countZ - 1);
                Vector3[] points = new Vector3[sampleCount];
                for (int z = 0; z < countZ; ++z)
                {
                    for (int y = 0; y < countY; ++y)
                    {
                        // x varies fastest, then y, then z; in a 4×4×4 grid the point (1,2,3) sits
                        // at index 1 + 2·4 + 3·16 = 57.
                        for (int x = 0; x < countX; ++x)
                            points[x + y * countX + z * countX * countY] = new Vector3((float)((double)min.X + (double)x * stepX), (float)((double)min.Y + (double)y * stepY), (float)((double)min.Z + (double)z * stepZ));
                    }
                }
                VectorVolume vectorVolume = new VectorVolume(field.Value.EvaluateGradientAtPoints(points), countX, countY, countZ, min, max);
                DA.SetData(0, (object)new VectorVolumeGoo(vectorVolume));
            }
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1014-4C3B-9E6A-2F1B4D8C1014");
    }
}
