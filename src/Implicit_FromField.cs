using System;
using Grasshopper.Kernel;
using Rhino.Geometry; // Required for Box

namespace Obsaria;

/// <summary>
///     Clips a Field to a box and wraps it as Implicit Geometry. The box is a hard boundary: a
///     larger box just adds empty space, a smaller box keeps only that section, and an unbounded
///     Field (e.g. a 2D implicit) gets a finite extent from the box. Meshing quality still depends
///     on the Field being a well-formed SDF.
/// </summary>
public class Implicit_FromField : ImplicitComponent
{
    /// <inheritdoc />
    public Implicit_FromField()
        : base(
            "Implicit From Field",
            "ImplicitFromField",
            "Clip a Field to a box and wrap it as Implicit Geometry. The box is a hard boundary: a larger box just adds empty space, a smaller box keeps only that section, and an unbounded Field (e.g. a 2D implicit) becomes finite. Meshing quality still depends on the Field being a well-formed SDF.",
            "2. Implicit"
        )
    { }

    /// <inheritdoc />
    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <inheritdoc />
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(
            new FieldParam(),
            "Field",
            "F",
            "The input field to wrap as a bounded implicit geometry.",
            GH_ParamAccess.item
        );
        pManager.AddBoxParameter(
            "Bounding Box",
            "B",
            "The box to clip the Field to. A hard boundary in any orientation: larger than the geometry adds empty space, smaller keeps only that section, and an unbounded Field becomes finite.",
            GH_ParamAccess.item
        );
    }

    /// <inheritdoc />
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(
            new ImplicitGeometryParam(),
            "Implicit",
            "I",
            "The output implicit.",
            GH_ParamAccess.item
        );
    }

    /// <inheritdoc />
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        FieldGoo? inputGoo = null;
        Box baseBox = Box.Unset;

        // Missing field data returns silently; only a bad box raises an error.
        if (!DA.GetData<FieldGoo>(0, ref inputGoo) || inputGoo?.Value is null)
        {
            return;
        }
        // Null, invalid and flat boxes are rejected alike, since a box with zero extent in any
        // direction bounds no volume.
        if (!DA.GetData<Box>(1, ref baseBox) || !BoxInput.IsUsable(baseBox))
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Error,
                "Bounding Box is null, invalid, or degenerate (a linear/planar box with zero extent in some direction) — connect a box with volume."
            );
            return;
        }

        // The box is a hard boundary: a larger box only adds empty space, a smaller one keeps that
        // section.
        var geometry = ImplicitGeometry.ClipToBox(inputGoo.Value, baseBox);
        DA.SetData(0, PreviewGoo(geometry));
    }

    /// <inheritdoc />
    public override Guid ComponentGuid => new("B4C6BBFE-A568-482B-8BDA-94872F807BA4");
}
