/*
 * Builds a vector volume by spreading a list of point–vector pairs over a voxel grid, and also
 * outputs the per-voxel magnitude as a scalar volume. The grid extent comes from an optional box;
 * without one, the VectorVolume constructor is told there is no box to use. The magnitude is taken
 * before the optional normalisation, so the Amplitude output keeps the original lengths even when
 * the vectors are unitised.
 */
using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
namespace Obsaria
{
    public class VectorVolume_FromPoints : Obsaria.ObsariaComponent
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.primary;

        public VectorVolume_FromPoints()
          : base("Vector Volume From Point-Vectors", "VectorVolFromPVectors", "Creates a vector volume from points and corresponding vectors, interpolating between them to fill the grid.", "Obsaria", "4. Vector Volume")
        {
        }

        protected override void RegisterInputParams(
          GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Sample point locations.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Vectors", "Vec", "The vector at each point (same count as Points).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Voxel Size", "VS", "Voxel size.", GH_ParamAccess.item, 1.0);
            pManager[pManager.AddBoxParameter("Bounding Box", "B", "Optional box defining the grid extent (its world bounds are used). If omitted, the padded bounds of the points are used.", GH_ParamAccess.item)].Optional = true;
            pManager.AddBooleanParameter("Unitise", "U", "If true, the output vectors are normalised to unit length (their magnitudes are still available on the Amplitude output).", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(
          GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter((IGH_Param)new VectorVolumeParam(), "Vector Volume", "V", "The output vector volume.", GH_ParamAccess.item);
            pManager.AddParameter((IGH_Param)new VolumeParam(), "Amplitude", "A", "Per-voxel vector magnitude as a scalar volume.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> points = new List<Point3d>();
            List<Vector3d> vecs = new List<Vector3d>();
            double voxelSize = 1.0;
            Box box = Box.Unset;
            bool unitise = false;
            // Points, vectors and voxel size are required; if any of them is missing the solve
            // stops with no message of its own.
            if (!DA.GetDataList<Point3d>(0, points) || !DA.GetDataList<Vector3d>(1, vecs) || !DA.GetData<double>(2, ref voxelSize))
                return;
            // An unconnected box and an invalid box both count as no box.
            bool hasBox = DA.GetData<Box>(3, ref box) && box.IsValid;
            // The return value is ignored, so Unitise keeps its false default when the input
            // yields nothing.
            DA.GetData<bool>(4, ref unitise);
            // Points and vectors pair up by index, so unequal counts are rejected before any grid
            // is built.
            if (points.Count != vecs.Count)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Points and Vectors lists must be the same length.");
            }
            else
            {
                if (points.Count == 0)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No points supplied.");
                }
                else
                {
                    // The floor of 1E-06 keeps a zero or negative voxel size from reaching the
                    // constructor.
                    voxelSize = Math.Max(voxelSize, 1E-06);
                    // Without a box, an empty bounding box is passed and hasBox is false, so the
                    // constructor is told not to rely on it.
                    BoundingBox boundingBox = !hasBox ? BoundingBox.Empty : box.BoundingBox;
                    VectorVolume vectorVolume = new VectorVolume(points, vecs, (float)voxelSize, boundingBox, hasBox);
                    Volume magnitude = vectorVolume.Magnitude();
                    if (unitise)
                        vectorVolume = vectorVolume.Unitise();
                    DA.SetData(0, (object)new VectorVolumeGoo(vectorVolume));
                    DA.SetData(1, (object)new VolumeGoo(magnitude));
                }
            }
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1001-4C3B-9E6A-2F1B4D8C1001");
    }
}
