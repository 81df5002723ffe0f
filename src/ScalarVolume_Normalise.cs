/*
 * Takes a scalar volume plus four extra inputs (isovalue, iteration count, SDF flag and dense
 * flag), hands them to Volume.SolveEikonalEquation and writes the returned volume to output 0. The
 * inputs are read strictly in registration order, so a running index ties each GetData call to its
 * parameter. Any failed read ends the solve with no output.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Normalises the distance field for a volume for the given number of iterations using the
///     Eikonal equation.
/// </summary>
public class ScalarVolume_Normalise : VolumeSISOComponent
{
    /// <inheritdoc />
    public ScalarVolume_Normalise()
        : base(
            "Normalise",
            "Normalise",
            "Normalises the distance field for a volume for the given number of iterations (1-2 is usually fine) using the Eikonal equation. This calculates the signed distance from the zero isosurface.",
            "3. Scalar Volume",
            ComponentType.ScalarVolume
        ) { }

    /// <inheritdoc />
    protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
    {
        // These extra inputs follow the volume input at index 0, so their order here must match
        // the index++ sequence in SolveInstance.
        pManager.AddNumberParameter(
            "Isovalue",
            "IS",
            "The isovalue.",
            GH_ParamAccess.item,
            0
        );
        pManager.AddIntegerParameter(
            "Iterations",
            "I",
            "The number of iterations.",
            GH_ParamAccess.item,
            2
        );
        pManager.AddBooleanParameter(
            "Is SDF",
            "SD",
            "Flag to identify if the field is an SDF or not.",
            GH_ParamAccess.item,
            true
        );
        pManager.AddBooleanParameter(
            "Dense",
            "D",
            "Normalise across the volume's whole bounding box and output a dense distance field with a true distance at every voxel. Off keeps the narrow band and recomputes only the distances within it.",
            GH_ParamAccess.item,
            false
        );
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // index starts at 0 for the volume and is post-incremented after each read, so isovalue is
        // 1, iterations 2 and isSDF 3; the dense read at 4 does not increment.
        var index = 0;
        VolumeGoo? volume = null;
        double isovalue = 0.0;
        int iterations = 2;
        bool isSDF = true;
        bool dense = false;
        if (!DA.GetData(index++, ref volume))
        {
            return;
        }
        if (!DA.GetData(index++, ref isovalue))
        {
            return;
        }
        if (!DA.GetData(index++, ref iterations))
        {
            return;
        }
        if (!DA.GetData(index++, ref isSDF))
        {
            return;
        }
        if (!DA.GetData(index, ref dense))
        {
            return;
        }

        // Negative iteration counts are clamped to 0 before the uint cast, so -3 becomes 0 rather
        // than wrapping to a huge unsigned value; the isovalue is narrowed to float.
        Volume output = Volume.SolveEikonalEquation(
            volume!.Value,
            (float)isovalue,
            (uint)Math.Max(0, iterations),
            isSDF,
            dense
        );
        DA.SetData(0, new VolumeGoo(output));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("95B631BA-5056-4477-A1ED-A00589BABF4C");
}
