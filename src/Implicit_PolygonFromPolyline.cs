/*
 * Turns a closed polyline into a 2D polygon implicit. SolveInstance checks the curve in stages: it
 * must be valid, of type PolylineCurve, closed, and have at least three points. It then flattens
 * every vertex onto z = 0, builds the shape with ImplicitGeometry2D.Polyline, replaces its
 * bounding box with the polyline's own, and sets the PreviewGoo-wrapped result on output 0. A
 * failed check raises an error and returns with no output; an open polyline raises only a warning.
 */
using System;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Obsaria
{
    /// <summary>
    /// Implicit Polygon From Polyline grasshopper component
    /// </summary>
    public class Implicit_PolygonFromPolyline : ImplicitPrimitiveComponent
    {
        public Implicit_PolygonFromPolyline()
          : base("Polygon From Polyline", "PolygonFromPolyline",
              "Creates a 2D polygon SDF from a closed polyline (works for both convex and concave shapes). The polyline is projected onto the XY plane.",
              "2. Implicit",
              ComponentType.Implicit_2D)
        { }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override bool IsImplicit2D => true;

        protected override void RegisterExtraInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Polyline", "P", "The polyline to create the polygon from. The polyline will be projected onto the XY plane.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve curveInput = null;
            if (!DA.GetData(0, ref curveInput))
                return;

            if (curveInput == null || !curveInput.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid curve input.");
                return;
            }

            // Convert to PolylineCurve if needed
            PolylineCurve polyline = curveInput as PolylineCurve;
            if (polyline == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input curve must be a polyline.");
                return;
            }

            if (!polyline.IsClosed)
            {
                // An open polyline is not rejected; processing goes on with its points as they
                // are.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input polyline is not closed.");
            }

            // Convert PolylineCurve to Polyline
            Polyline polylineData = polyline.ToPolyline();
            // The count covers every point, so for a closed polyline the last point, which repeats
            // the first, is counted as well.
            if (polylineData == null || polylineData.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Polyline must have at least 3 vertices.");
                return;
            }

            // Project all vertices onto XY plane (z=0) - X and Y stay the same
            Vector3[] vertices = new Vector3[polylineData.Count];
            // Only Z is replaced. For example, a vertex (3, 4, 7) becomes (3, 4, 0), with each
            // coordinate narrowed to float.
            for (int i = 0; i < polylineData.Count; i++)
            {
                vertices[i] = new Vector3(
                    (float)polylineData[i].X,
                    (float)polylineData[i].Y,
                    0.0f
                );
            }

            // Create the polyline implicit
            var polygon = ImplicitGeometry2D.Polyline(vertices);
            // The bounding box is set explicitly from the polyline's box, in double precision,
            // overwriting the one assigned by ImplicitGeometry2D.Polyline.
            Rhino.Geometry.BoundingBox bb = polylineData.BoundingBox;
            polygon.BoundingBox = new Obsaria.Geometry.BoundingBox(
                new Vector3(bb.Min.X, bb.Min.Y, bb.Min.Z),
                new Vector3(bb.Max.X, bb.Max.Y, bb.Max.Z));

            DA.SetData(0, PreviewGoo(polygon));
        }

        public override Guid ComponentGuid => new Guid("D3A40232-46F0-4FA8-B6F6-5D0BE5802DF8");
    }
}
