/*
 * Builds one implicit from copies of a base Field placed at a list of transforms, merged with an
 * optional fillet radius. SolveInstance needs a base Field with a non-zero native handle, at least
 * one transform and a usable box. ClipToBoxInFrame clips the base to that box and also returns the
 * box's frame, and Placements combines each transform with that frame. The clipped base's AABB
 * gives the cell extent passed, with the placements and fillet, to the Field constructor. The
 * instanced field's own bounds then decide whether any output is produced.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Obsaria
{
    /// <summary>
    /// Stamps a base <see cref="Field"/> at each of a list of Transforms and unions the results.
    /// </summary>
    public class Implicit_Instance : ImplicitPrimitiveComponent
    {
        public Implicit_Instance()
          : base("Instance", "Instance",
              "Stamps a base Field at a list of transforms.",
              "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.secondary;


        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Base", "B",
                "The base Field to stamp at each transform. An Implicit can be wired here too — it is read as a Field, and its own bounding box is ignored: Base Bounding Box sets each copy's cell.",
                GH_ParamAccess.item);
            pManager.AddTransformParameter("Transforms", "X",
                "One transform per instance (position / orientation / scale).",
                GH_ParamAccess.list);
            int bbParamIndex = pManager.AddBoxParameter("Base Bounding Box (required)", "Bb",
                "Required. The reference cell each copy occupies: the base is clipped to it and it sets each copy's extent. Authoritative — a larger box adds a margin around the base, a smaller box keeps only that section. Supply it explicitly; it is not taken from the base's own (looser) bounds.",
                GH_ParamAccess.item);
            // Marked optional even though it is required, so a missing box still reaches
            // SolveInstance and gets the specific error message there.
            pManager[bbParamIndex].Optional = true;
            int filletParamIndex = pManager.AddGenericParameter("Fillet Radius", "FR",
                "Optional fillet radius where the members meet, a number or a Field to vary it in space. Members that meet at a right angle get a round fillet of this radius, as on Union. Empty or 0 = hard union.",
                GH_ParamAccess.item);
            pManager[filletParamIndex].Optional = true;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo baseGoo = null;
            var transforms = new List<Transform>();
            // Returns without a message when the base input is missing or holds no Field.
            if (!DA.GetData(0, ref baseGoo) || baseGoo == null || baseGoo.Value == null)
                return;
            if (!DA.GetDataList(1, transforms))
                return;

            Field baseField = baseGoo.Value;
            // A Field without a native registry handle cannot be instanced, so the component warns
            // and stops.
            if (baseField.RegistryHandle == IntPtr.Zero)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Base Field has no native handle — cannot instance.");
                return;
            }
            if (transforms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No transforms supplied.");
                return;
            }

            // Index 3 is the Fillet Radius input; FilletRadiusInput.Read turns whatever is wired
            // there into the Field passed to the constructor.
            Field fillet = FilletRadiusInput.Read(DA, 3);

            // The base is clipped to the caller's box and every instance is written into that
            // same box — a margin around the base, or a section of it — rather than using the
            // base's own (loosely padded) bounds.
            var boxGoo = Box.Unset;
            // A missing box and one that BoxInput.IsUsable rejects both end in the same error.
            if (!DA.GetData(2, ref boxGoo) || !BoxInput.IsUsable(boxGoo))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Supply a Base Bounding Box that contains the base geometry to stamp into each copy — it sets each copy's cell.");
                return;
            }
            Field instanced;
            ImplicitGeometry geom;
            // The clipped base is disposed when the using block ends, so its AABB is read and the
            // instanced Field is built inside the block.
            using (var base0 = ImplicitGeometry.ClipToBoxInFrame(baseField, boxGoo, out Transform frame))
            {
                AABB box = base0.AABB;
                instanced = new Field(base0, Placements(transforms, frame), box.Min, box.Max, fillet);
            }

            // Bounds come from the instanced field itself; if they cannot be found, output 0 stays
            // unset and an error is shown.
            if (!ImplicitGeometry.TryFromFieldNativeBounds(instanced, out geom))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine the instanced field's bounding box.");
                return;
            }
            DA.SetData(0, PreviewGoo(geom));
        }


        // Each transform is given in Rhino's (world) frame; the result lives in the clip box's
        // frame, so each placement is combined with that frame.
        private static Mat4[] Placements(List<Transform> transforms, Transform frame)
        {
            var placements = new Mat4[transforms.Count];
            for (int i = 0; i < transforms.Count; i++)
                placements[i] = (frame.IsIdentity ? transforms[i] : transforms[i] * frame).ToMat4();
            return placements;
        }


        public override Guid ComponentGuid =>
            new Guid("E2B8D1C3-4F65-4C92-8B7E-2D3E4F5A6B71");
    }
}
