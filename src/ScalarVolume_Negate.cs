/*
 * Reads one scalar volume from input 0, passes it to Volume.Negate and writes the result, wrapped
 * in a new VolumeGoo, to output 0; a missing or null input ends the solve with a warning and no
 * output.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Per-voxel negation of a scalar volume (v → -v).
/// </summary>
public class ScalarVolume_Negate : ObsariaComponent
{
    /// <inheritdoc />
    public ScalarVolume_Negate()
        : base(
            "Negate",
            "Negate",
            "Per-voxel negation of a scalar volume (v -> -v).",
            "Obsaria",
            "3. Scalar Volume"
        ) { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager) =>
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The scalar volume to operate on.",
            GH_ParamAccess.item
        );

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
        pManager.AddParameter(
            new VolumeParam(),
            "Scalar Volume",
            "S",
            "The result scalar volume.",
            GH_ParamAccess.item
        );

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        Volume? a = null;
        // A failed read and a read that yields null both take the warning path, so Volume.Negate
        // is never called with null.
        if (!DA.GetData(0, ref a) || a == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Missing or invalid input.");
            return;
        }

        // Output 0 is the only output registered, so the negated volume is the component's whole
        // result.
        DA.SetData(0, new VolumeGoo(Volume.Negate(a)));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("7A5E1D20-1011-4C3B-9E6A-2F1B4D8C1011");
}
