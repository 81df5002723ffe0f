/*
 * Adds two scalar volumes, or a scalar volume and a constant, per voxel, by giving
 * VolumeBinaryMathComponent its two combining operations: Volume.Add for a pair of volumes and
 * Volume.AddConstant for a volume and a float.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria
{
    public class ScalarVolume_Add : VolumeBinaryMathComponent
    {
        public ScalarVolume_Add() : base("Add", "Add", "Adds two scalar volumes, or a scalar volume and a constant (per voxel).") { }

        protected override Volume CombineVolumes(Volume a, Volume b) => Volume.Add(a, b);
        protected override Volume CombineConstant(Volume a, float constant) => Volume.AddConstant(a, constant);

        public override Guid ComponentGuid => new Guid("7A5E1D20-1008-4C3B-9E6A-2F1B4D8C1008");
    }
}
