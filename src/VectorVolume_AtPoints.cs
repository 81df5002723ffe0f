/*
 * Grasshopper component that samples a vector volume at points. It reads the volume and a point
 * list and stops with a warning if the volume is missing or invalid. It converts each Rhino point
 * to a Vector3, calls SampleAtPoints once for the whole array, and converts each returned vector
 * back to a Rhino Vector3d for output 0.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Obsaria
{
    /// <summary>
    /// Samples a vector volume at a list of point locations.
    /// </summary>
    public class VectorVolume_AtPoints : ObsariaComponent
    {
        public VectorVolume_AtPoints()
            : base("Evaluate", "Eval",
                "Samples a vector volume at a list of points, returning the vector at each.",
                "Obsaria", "4. Vector Volume")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new VectorVolumeParam(), "Vector Volume", "V",
                "The vector volume to sample.", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P",
                "Points to sample at.", GH_ParamAccess.list);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("Vectors", "Vec",
                "The sampled vector at each point.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            VectorVolumeGoo goo = null;
            List<Point3d> pts = new List<Point3d>();
            if (!DA.GetData(0, ref goo)) return;
            // A list that reads successfully but is empty reaches the count check below and leaves
            // the output unset.
            if (!DA.GetDataList(1, pts)) return;

            if (goo?.Value == null || !goo.Value.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid vector volume.");
                return;
            }

            if (pts.Count == 0) return;

            Vector3[] input = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                input[i] = new Vector3(pts[i].X, pts[i].Y, pts[i].Z);

            Vector3[] sampled = goo.Value.SampleAtPoints(input);
            List<Vector3d> result = new List<Vector3d>(sampled.Length);
            // The result list keeps the order of sampled, so output i pairs with point i provided
            // SampleAtPoints returns one vector per input, in order.
            foreach (var v in sampled) result.Add(new Vector3d(v.X, v.Y, v.Z));

            DA.SetDataList(0, result);
        }

        public override Guid ComponentGuid => new Guid("7A5E1D20-1013-4C3B-9E6A-2F1B4D8C1013");
    }
}
