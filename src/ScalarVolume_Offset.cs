/*
 * Reads a scalar volume, an offset amount and the shared mask inputs, then writes Volume.Offset's
 * result to output 0; a failed read of the volume or offset ends the solve.
 */
using System;
using Grasshopper.Kernel;

namespace Obsaria;

/// <summary>
///     Offsets a volume by a set amount.
/// </summary>
public class ScalarVolume_Offset : VolumeSISOComponent
{
    /// <inheritdoc />
    public ScalarVolume_Offset()
        : base(
            "Offset",
            "Offset",
            "Offsets a volume by a given amount.",
            "3. Scalar Volume",
            ComponentType.ScalarVolume
        ) { }

    /// <inheritdoc />
    protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "Offset",
            "O",
            "The offset amount.",
            GH_ParamAccess.item,
            0
        );
        // The mask inputs are registered after Offset, so in SolveInstance they are read only
        // after both earlier reads succeed.
        RegisterMaskInputs(pManager);
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var index = 0;
        Volume? volume = null;
        double offset = 0.0;
        if (!DA.GetData(index++, ref volume))
        {
            return;
        }
        if (!DA.GetData(index++, ref offset))
        {
            return;
        }
        Volume? mask = ReadMaskInputs(DA, out float maskMin, out float maskMax, out bool invert);
        // The offset is narrowed from double to float; mask is nullable and is passed through as
        // ReadMaskInputs returned it.
        Volume result = Volume.Offset(volume!, (float)offset, mask, maskMin, maskMax, invert);
        DA.SetData(0, new VolumeGoo(result));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("6C5CE971-264B-48ED-99D1-1A4BA9D97430");
}
