/*
 * Builds one implicit from a list of sphere centres and radii, merged with an optional fillet.
 * SolveInstance checks that points exist and that the radius list holds one shared value or one
 * value per point. It converts each centre and radius to float and rejects any negative radius.
 * The arrays and the fillet Field then go to a Field constructor whose native bounds become the
 * output geometry.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Obsaria
{
    /// <summary>
    /// Creates a solid spherical <see cref="Implicit"/> from points — each point becomes a
    /// sphere (ball), the collection unioned at the given radius. Companion to
    /// <see cref="Implicit_Struts"/>, which renders polylines as capsules.
    /// </summary>
    public class Implicit_Spheres : ImplicitPrimitiveComponent
    {
        public Implicit_Spheres()
          : base("Spheres", "Spheres",
              "Creates an Implicit from points rendered as solid spheres (balls), unioned at the given radius.",
              "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.secondary;


        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "Sphere centres.", GH_ParamAccess.list);
            // A list with default 1.0, so an unwired Radius gives one shared radius of 1.
            pManager.AddNumberParameter("Radius", "R", "Sphere radius. Supply a single value for all points, or one value per point.", GH_ParamAccess.list, 1.0);
            int filletParamIndex = pManager.AddGenericParameter("Fillet Radius", "FR",
                "Optional fillet radius where the members meet, a number or a Field to vary it in space. Members that meet at a right angle get a round fillet of this radius, as on Union. Empty or 0 = hard union.",
                GH_ParamAccess.item);
            pManager[filletParamIndex].Optional = true;
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var points = new List<Point3d>();
            var radii = new List<double>();

            if (!DA.GetDataList(0, points))
                return;
            if (!DA.GetDataList(1, radii))
                return;

            if (points.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No points supplied.");
                return;
            }
            // For example, 5 points accept 1 or 5 radii, while 3 radii is an error.
            if (radii.Count != 1 && radii.Count != points.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius must be a single value or one value per point.");
                return;
            }

            // Sphere centres and radii, with the fillet, flow straight into the Field.
            var centers = new Vector3[points.Count];
            var radiusF = new float[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                // A single radius is reused for every point; otherwise radii[i] pairs with
                // points[i].
                double r = radii.Count == 1 ? radii[0] : radii[i];
                // A negative radius stops the solve at the first offending point, with no partial
                // output.
                if (r < 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius must be non-negative.");
                    return;
                }
                centers[i] = new Vector3((float)points[i].X, (float)points[i].Y, (float)points[i].Z);
                radiusF[i] = (float)r;
            }
            // Index 2 is the Fillet Radius input; it is read only after every radius has passed
            // the check.
            Field fillet = FilletRadiusInput.Read(DA, 2);

            // If no bounds can be found for the built Field, output 0 stays unset and an error is
            // shown.
            if (!ImplicitGeometry.TryFromFieldNativeBounds(new Field(centers, radiusF, fillet), out var geom))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine the spheres' bounding box.");
                return;
            }
            DA.SetData(0, PreviewGoo(geom));
        }


        public override Guid ComponentGuid =>
            new Guid("B5EB04B6-7C98-4FC5-9EAB-5A6B7C8D9EA4");
    }
}
