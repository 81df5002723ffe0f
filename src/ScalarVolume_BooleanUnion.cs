using System;
using System.Collections.Generic;

using Grasshopper.Kernel;

namespace Obsaria
{
    /// <summary>
    /// Folds the inputs into a copy of the first one, joining each in turn.
    /// </summary>
    public class ScalarVolume_BooleanUnion : VolumeLISOComponent
    {
        public ScalarVolume_BooleanUnion() : base("Union", "Union", "Boolean union of multiple scalar volumes.", "3. Scalar Volume", ComponentType.ScalarVolume) { }
        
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

            // A copy is needed because UnionInPlace below changes result and must leave the input
            // unchanged.
            var result = new Volume(volumes[0].Value);

            // Check every input against the first rather than only one: the boolean runs over
            // whatever overlap the grids give it, so a mismatch in any input yields a
            // resampling rather than a clean union, and the user should see it.
            bool warned = false;

            for (int i = 1; i < volumes.Count; i++)
            {
                var vol = volumes[i]?.Value;
                // Null entries get a warning and are skipped; the ones left still join.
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

                // In place, so the copy grows with each step and no new volume is made per input.
                result.UnionInPlace(vol);
            }

            DA.SetData(0, new VolumeGoo(result));
        }

        public override Guid ComponentGuid => new Guid("A357881B-1C0B-4236-8519-DDAA9D539E41");
    }
}
