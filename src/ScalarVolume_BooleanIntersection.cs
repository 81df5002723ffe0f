using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

namespace Obsaria
{
    /// <summary>
    /// Folds the inputs from left to right, each step intersecting the result with the next volume.
    /// </summary>
    public class ScalarVolume_BooleanIntersection : VolumeLISOComponent
    {
        public ScalarVolume_BooleanIntersection() : base("Intersection", "Intersection", "Boolean intersection of multiple scalar volumes. Only the region common to every input survives.", "3. Scalar Volume", ComponentType.ScalarVolume) { }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var volumes = new List<VolumeGoo>();

            if (!DA.GetDataList(0, volumes)) return;

            // The first volume is the seed and the grid that the others are compared with, so it
            // must be present.
            if (volumes.Count == 0 || volumes[0]?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No volumes supplied.");
                return;
            }

            // A copy of the first input, so the input data is not changed.
            var result = new Volume(volumes[0].Value);

            // Check every input against the first rather than only one: the boolean runs over
            // whatever overlap the grids give it, so a mismatch in any input yields a
            // resampling rather than a clean intersection, and the user should see it.
            bool warned = false;

            for (int i = 1; i < volumes.Count; i++)
            {
                var vol = volumes[i]?.Value;
                // Null entries get a warning and are skipped; the ones left still combine.
                if (vol == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "One of the volumes is null.");
                    continue;
                }

                // At most one mismatch remark, however many inputs differ.
                if (!warned)
                {
                    string mismatch = VoxelMatch.Mismatch(volumes[0].Value, vol);
                    if (mismatch != null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, mismatch);
                        warned = true;
                    }
                }

                result = Volume.Intersection(result, vol);
            }

            DA.SetData(0, new VolumeGoo(result));
        }
        
        public override Guid ComponentGuid => new Guid("479EC63B-9B68-47B1-B8B2-3841591AF592");
    }
}
