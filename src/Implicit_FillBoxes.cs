using System;
using System.Collections.Generic;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Fill Boxes — morphs a base <see cref="FieldGoo"/> into a set of boxes
    /// (oriented Rhino boxes or Twisted Boxes) by per-cell inverse-trilinear mapping.
    /// A reference box sets the region of the base that fills each cell, and an
    /// optional fillet radius rounds the joints between neighbouring cells.
    /// </summary>
    public class Implicit_FillBoxes : ImplicitPrimitiveComponent
    {
        /// <summary>
        /// Maps the base field into every cage, taking oriented Rhino boxes or Twisted Boxes. Items
        /// of any other type are skipped with a warning.
        /// </summary>
        public Implicit_FillBoxes()
            : base(
                  "Fill Boxes",
                  "FillBox",
                  "Morphs a base Field into a set of twisted boxes by per-cell inverse-trilinear mapping. Feed oriented Rhino boxes or twisted boxes.",
                  "2. Implicit")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Base", "B", "The base Field to morph into each cell. An Implicit can be wired here too — it is read as a Field, and its own bounding box is ignored: Base Bounding Box sets the cell.", GH_ParamAccess.item);
            int boxesIdx = pManager.AddGenericParameter("Boxes", "X", "One box per cell: an oriented Rhino Box (affine cell, no twist), or a Twisted Box", GH_ParamAccess.list);
            pManager[boxesIdx].Optional = true;
            int boundsIdx = pManager.AddBoxParameter("Base Bounding Box (required)", "Bb", "Required. The unit-cell reference box — the region of the base that fills each cell.  Respected exactly: larger than the base geometry leaves a margin (members won't reach the cell faces), smaller crops it.  Never auto-derived from the base — you set the cell.", GH_ParamAccess.item);
            pManager[boundsIdx].Optional = true;

            int filletIdx = pManager.AddGenericParameter("Fillet Radius", "FR", "Optional fillet radius, a number or a Field to vary it in space. It rounds the joints where the members of neighbouring boxes meet, and the joints between separate lattices. A member that neighbouring boxes share, such as a strut on a shared face, thickens with the radius. Empty or 0 = hard union.", GH_ParamAccess.item);
            pManager[filletIdx].Optional = true;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo? baseGoo = null;
            // A missing base ends the solve silently. A base without a native handle ends it with
            // a warning.
            if (!DA.GetData(0, ref baseGoo) || baseGoo == null || baseGoo.Value == null) return;
            var baseField = baseGoo.Value;
            if (baseField.RegistryHandle == IntPtr.Zero)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Base Field has no native handle — cannot morph.");
                return;
            }

            var cages = new List<Point3d[]>();
            var goos = new List<IGH_Goo>();
            DA.GetDataList(1, goos);
            // Null items are skipped silently. A Twisted Box is tried first, then a valid Rhino
            // Box, and anything else is skipped with a warning.
            foreach (var goo in goos)
            {
                if (goo == null) continue;
                if (TryCornersFromTwistedBox(goo, out var tCorners))
                {
                    cages.Add(tCorners);
                    continue;
                }
                if (goo.CastTo(out Box box) && box.IsValid)
                {
                    cages.Add(CageFromBox(box));
                    continue;
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Skipped a Boxes input that is neither a box nor a Twisted Box.");
            }

            // If every item was skipped or none was wired, nothing can be filled, so the solve
            // stops.
            if (cages.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No boxes supplied — wire a box (or Twisted Box) per cell into Boxes."); return; }

            // Reference cell must be supplied — never derived from the base.
            var refBox = Box.Unset;
            // The reference box is an error when missing, because each cage maps the base region
            // inside this box.
            if (!DA.GetData(2, ref refBox) || !BoxInput.IsUsable(refBox))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Supply a Base Bounding Box that contains the base geometry to populate each cell — the reference cell the base maps into.");
                return;
            }

            // The reference box is passed on as two float corners of its bounding box.
            var bb = refBox.BoundingBox;
            // Only the axis-aligned bounding box of the reference box is used. Any rotation of a
            // supplied oriented box is therefore lost, and its corners are narrowed to float.
            Vector3 refMin = new Vector3((float)bb.Min.X, (float)bb.Min.Y, (float)bb.Min.Z);
            Vector3 refMax = new Vector3((float)bb.Max.X, (float)bb.Max.Y, (float)bb.Max.Z);

            // Shared fillet radius — number or Field, resolved to one Field for the
            // whole call; 0 or absent means a hard union.
            Field? fillet = FilletRadiusInput.Read(DA, 3);

            // The cages, reference corners and fillet radius are all passed into one native Field.
            // The native bounds of that Field then set the implicit's bounding box.
            if (!ImplicitGeometry.TryFromFieldNativeBounds(new Field(baseField, cages.ToArray(), refMin, refMax, fillet), out var geometry)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine the base bounding box."); return; }
            DA.SetData(0, PreviewGoo(geometry));
        }

        // Reorders Rhino's native Box.GetCorners() layout into the sorted
        // (x + 2y + 4z) corner layout the cage pipeline expects.
        private static readonly int[] BoxCornerRemap = { 0, 1, 3, 2, 4, 5, 7, 6 };

        /// <summary>
        /// Returns the 8 cage corners in sorted order, where the index is x + 2y + 4z. For example,
        /// index 3 is the (1,1,0) corner.
        /// </summary>
        private static Point3d[] CageFromBox(Box box)
        {
            var native = box.GetCorners();
            var sorted = new Point3d[8];
            // Rhino lists the bottom and top faces in loop order, so slots 2/3 and 6/7 are swapped
            // to reach the sorted layout.
            for (int i = 0; i < 8; i++) sorted[i] = native[BoxCornerRemap[i]];
            return sorted;
        }

        /// <summary>Twisted Box → 8 corners (sorted index = x + 2y + 4z). The type is
        /// not referenced directly, so it is read by reflection: probe Corner(i,j,k),
        /// else PointAt(u,v,w).</summary>
        private static bool TryCornersFromTwistedBox(IGH_Goo goo, out Point3d[] corners)
        {
            // corners is assigned null only to satisfy the out parameter. Callers use it only when
            // the method returns true.
            corners = null!;
            if (goo == null) return false;
            var t = goo.GetType();
            // Corner(int,int,int) is preferred. PointAt(double,double,double) at the unit-cube
            // corners is only the fallback.
            var cornerMethod = t.GetMethod("Corner", new[] { typeof(int), typeof(int), typeof(int) });
            MethodInfo? pointAt = null;
            if (cornerMethod == null)
            {
                pointAt = t.GetMethod("PointAt", new[] { typeof(double), typeof(double), typeof(double) });
                if (pointAt == null) return false;
            }
            var pts = new Point3d[8];
            try
            {
                // Looping with i innermost makes the write index i + 2j + 4k run 0 through 7 in
                // order, matching CageFromBox.
                for (int k = 0; k < 2; k++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            object? o = cornerMethod != null
                                ? cornerMethod.Invoke(goo, new object[] { i, j, k })
                                : pointAt!.Invoke(goo, new object[] { (double)i, (double)j, (double)k });
                            // Any non-Point3d return, or any exception from the reflected call,
                            // makes the item count as not a Twisted Box, so the caller then tries
                            // the Box cast.
                            if (o is not Point3d p) return false;
                            pts[i + 2 * j + 4 * k] = p;
                        }
                    }
                }
            }
            catch { return false; }
            corners = pts;
            return true;
        }

        public override Guid ComponentGuid => new Guid("C4DAF3A5-6B87-4EB4-8D9A-4F5A6B7C8D93");
    }
}
