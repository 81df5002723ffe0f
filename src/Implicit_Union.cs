/*
 * Boolean-unions a list of Implicits into a single Implicit, with an optional fillet.
 * SolveInstance reads the list from input 0 and an optional Fillet Radius Field from input 1. The
 * runtime type of the first list item picks the 2D or the 3D static list operation. The result is
 * previewed on output 0.
 */
using Grasshopper.Kernel;
using System.Collections.Generic;

namespace Obsaria
{
    public class Implicit_Union : ImplicitLISOComponent
    {
        public Implicit_Union()
            : base("Union", "Union",
                   "Boolean union of multiple Implicits.",
                   "2. Implicit")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Fillet Radius", "FR",
                "Optional fillet radius of the union. Two surfaces that meet at a right angle get a round fillet of this radius.",
                GH_ParamAccess.item);
            // Index 1 is this Fillet Radius input, which follows the list input that SolveInstance
            // reads at index 0.
            pManager[1].Optional = true;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<IImplicitGeometry> implicits = new List<IImplicitGeometry>();
            FieldGoo radius = null;
            // hasRadius is false when no radius is wired, which selects the sharp ListUnion below
            // instead of ListRoundUnion.
            bool hasRadius = DA.GetData(1, ref radius);

            if (!DA.GetDataList(0, implicits)) return;

            if (implicits.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No Implicits provided for union.");
                return;
            }

            // Only the first item's type is tested; if it is neither 2D nor 3D geometry, no output
            // is set.
            if (implicits[0] is ImplicitGeometry2D)
            {
                var result = hasRadius
                    ? ImplicitGeometry2D.ListRoundUnion(implicits.ToArray(), radius.Value, (uint)implicits.Count)
                    : ImplicitGeometry2D.ListUnion(implicits.ToArray(), (uint)implicits.Count);
                DA.SetData(0, PreviewGoo(result));
            }
            else if (implicits[0] is ImplicitGeometry)
            {
                var result = hasRadius
                    ? ImplicitGeometry.ListRoundUnion(implicits.ToArray(), radius.Value, (uint)implicits.Count)
                    : ImplicitGeometry.ListUnion(implicits.ToArray(), (uint)implicits.Count);
                DA.SetData(0, PreviewGoo(result));
            }
        }

        public override System.Guid ComponentGuid => new System.Guid("13E31125-DA7D-4C57-995C-B583E6B9444E");
    }
}
