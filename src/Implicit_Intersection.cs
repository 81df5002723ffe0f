/*
 * Boolean-intersects a list of Implicits into a single Implicit, with optional rounded seams.
 * SolveInstance reads the list from input 0 and an optional Fillet Radius Field from input 1. The
 * runtime type of the first list item picks the 2D or the 3D static list operation. The result is
 * wrapped by PreviewGoo and written to output 0.
 */
using Grasshopper.Kernel;
using System.Collections.Generic;

namespace Obsaria
{
    public class Implicit_Intersection : ImplicitLISOComponent
    {
        public Implicit_Intersection()
            : base("Intersection", "Intersection",
                   "Boolean intersection of multiple Implicits — only the volume common to every input survives.  Wire an optional Fillet Radius to round the shared seams (smooth intersection).",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Fillet Radius", "FR",
                "Optional fillet radius of the shared seams (smooth intersection).", GH_ParamAccess.item);
            // Index 1 is this Fillet Radius input, which follows the list input that SolveInstance
            // reads at index 0.
            pManager[1].Optional = true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<IImplicitGeometry> implicits = new List<IImplicitGeometry>();
            FieldGoo radius = null;
            // hasRadius is false when no radius is wired, which selects the sharp ListIntersection
            // below instead of the rounded one.
            bool hasRadius = DA.GetData(1, ref radius);

            // The list is passed on together with its count, so three inputs go out as an array of
            // three with a count of 3.
            if (!DA.GetDataList(0, implicits)) return;

            if (implicits.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Implicits provided for intersection.");
                return;
            }

            // Only the first item's type is tested; if it is neither 2D nor 3D geometry, no output
            // is set.
            if (implicits[0] is ImplicitGeometry2D)
            {
                var result = hasRadius
                    ? ImplicitGeometry2D.ListRoundIntersection(implicits.ToArray(), radius.Value, (uint)implicits.Count)
                    : ImplicitGeometry2D.ListIntersection(implicits.ToArray(), (uint)implicits.Count);
                DA.SetData(0, PreviewGoo(result));
            }
            else if (implicits[0] is ImplicitGeometry)
            {
                var result = hasRadius
                    ? ImplicitGeometry.ListRoundIntersection(implicits.ToArray(), radius.Value, (uint)implicits.Count)
                    : ImplicitGeometry.ListIntersection(implicits.ToArray(), (uint)implicits.Count);
                DA.SetData(0, PreviewGoo(result));
            }
        }

        public override System.Guid ComponentGuid => new System.Guid("98D1F598-91A2-42EF-82E1-CDE3A0CA6726");
    }
}
