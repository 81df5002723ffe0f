/*
 * Smooths a scalar volume with one of three filters, picked by the base class's menu mode, using a
 * radius and the shared mask inputs. The volume and radius are read in order, and the radius is
 * clamped to zero or more. The mode string then chooses which Volume filter builds the output.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria;

/// <summary>
///     Smooths a volume by Gaussian, Mean, or Median filtering (pick in the right-click menu).
/// </summary>
public class ScalarVolume_Smooth : VolumeModalFilterComponent
{
    /// <summary>
    /// The strings in Modes serve both as menu labels and as the case labels matched against
    /// ModeName.
    /// </summary>
    private static readonly string[] Modes = { Gaussian, Mean, Median };
    private const string Gaussian = "Gaussian";
    private const string Mean = "Mean";
    private const string Median = "Median";

    /// <inheritdoc />
    public ScalarVolume_Smooth()
        : base(
            "Smooth",
            "Smooth",
            "Smooths a volume. Choose Gaussian, Mean, or Median from the right-click menu.",
            "3. Scalar Volume",
            Modes
        )
    { }

    /// <inheritdoc />
    protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter(
            "Radius",
            "R",
            "Filter radius.",
            GH_ParamAccess.item,
            1.0
        );
        RegisterMaskInputs(pManager);
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var index = 0;
        Volume? volume = null;
        double radius = 1.0;
        if (!DA.GetData(index++, ref volume))
        {
            return;
        }
        if (!DA.GetData(index++, ref radius))
        {
            return;
        }

        // A negative radius becomes 0, so a radius of -1 reaches whichever filter runs as 0.
        radius = Math.Max(0.0, radius);
        // The mask inputs come after Radius in registration order, so they are read only once both
        // earlier reads succeed.
        Volume? mask = ReadMaskInputs(DA, out float maskMin, out float maskMax, out bool invert);
        Volume result;
        switch (ModeName)
        {
            case Mean:
                result = Volume.MeanFilter(
                    volume!,
                    (float)radius,
                    mask,
                    maskMin,
                    maskMax,
                    invert
                );
                break;
            case Median:
                result = Volume.MedianFilter(
                    volume!,
                    (float)radius,
                    mask,
                    maskMin,
                    maskMax,
                    invert
                );
                break;
            // Any unrecognised mode name ends up here along with Gaussian, which makes Gaussian
            // the fallback filter.
            default:
                result = Volume.GaussianFilter(
                    volume!,
                    (float)radius,
                    mask,
                    maskMin,
                    maskMax,
                    invert
                );
                break;
        }

        DA.SetData(0, new VolumeGoo(result));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("B1E7B4B2-3C6A-4E0D-9F1A-7C2D4E8A9F10");
}
