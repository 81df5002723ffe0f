/*
 * Applies one of two relaxation filters to a scalar volume and outputs the result. The filter is
 * chosen by the mode name the base class holds from the right-click menu, and the volume,
 * iteration count and mask inputs are read in order first.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria;

/// <summary>
///     Relaxes a volume by Laplacian or Mean Curvature flow. The mode is chosen from the
///     right-click menu.
/// </summary>
public class ScalarVolume_Relax : VolumeModalFilterComponent
{
    /// <summary>
    /// Modes is the base class's menu list, and its strings are compared against ModeName in
    /// SolveInstance, so renaming a constant changes both the menu label and the dispatch.
    /// </summary>
    private static readonly string[] Modes = { Laplacian, MeanCurvature };
    private const string Laplacian = "Laplacian";
    private const string MeanCurvature = "Mean Curvature";

    /// <inheritdoc />
    public ScalarVolume_Relax()
        : base(
            "Relax",
            "Relax",
            "Relaxes a volume by curvature flow. Choose Laplacian or Mean Curvature from the right-click menu.",
            "3. Scalar Volume",
            Modes
        )
    { }

    /// <inheritdoc />
    protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
    {
        pManager.AddIntegerParameter(
            "Iterations",
            "I",
            "The number of iterations.",
            GH_ParamAccess.item,
            1
        );
        RegisterMaskInputs(pManager);
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var index = 0;
        Volume? volume = null;
        int iterations = 1;
        if (!DA.GetData(index++, ref volume))
        {
            return;
        }
        if (!DA.GetData(index++, ref iterations))
        {
            return;
        }
        Volume? mask = ReadMaskInputs(DA, out float maskMin, out float maskMax, out bool invert);

        // Negative iterations are clamped to 0 before the unsigned cast, so they can't wrap to a
        // very large count.
        uint iters = (uint)Math.Max(0, iterations);
        Volume result;
        // Any mode name other than Mean Curvature falls through to Laplacian, which makes
        // Laplacian the fallback.
        if (ModeName == MeanCurvature)
        {
            result = Volume.MeanCurvature(volume!, iters, mask, maskMin, maskMax, invert);
        }
        else
        {
            result = Volume.Laplacian(volume!, iters, mask, maskMin, maskMax, invert);
        }
        DA.SetData(0, new VolumeGoo(result));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("C2F8C5C3-4D7B-4F1E-A02B-8D3E5F9B0A21");
}
