/*
 * Builds an interpolated field from sample points and matching values. It passes them to the Field
 * constructor together with the neighbour count, max distance, outside value and the 2D or 3D
 * dimension count. SolveInstance rejects an empty point list, a neighbour count below 1, or a
 * count mismatch. It only warns in two cases: an Outside Value that Max Distance disables, and 3D
 * points that all lie within tolerance of one Z. The mode comes from ModeName, set through the
 * right-click menu, and points and values are narrowed to float before the field is built.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_FromPoints : ModalComponent
    {
        private const string Mode3D = "3D";
        private const string Mode2D = "2D (XY)";

        // Fallback tolerance used only if no active RhinoDoc is available when
        // evaluating the flat-points note.
        private const double FallbackTolerance = 1e-6;

        /// <summary>
        /// SolveInstance compares ModeName with Mode2D, so these strings and that check must stay
        /// in step.
        /// </summary>
        private static readonly string[] Modes = { Mode3D, Mode2D };

        public Field_FromPoints()
          : base("Field From Points",
                 "FieldFromPoints",
                 "Creates a field from sample points with associated values using inverse-distance " +
                 "weighting. A kd-tree finds the N nearest samples to each query point and blends their " +
                 "values with modified-Shepard weights, so the field is exact at the sample points and " +
                 "stays smooth as the neighbour set changes. Choose 3D or 2D from the right-click menu: " +
                 "2D uses XY distance only, so the field is constant along Z. By default, the field " +
                 "interpolates everywhere; set a positive Max Distance to return the Outside Value " +
                 "wherever the nearest sample is farther away than that.",
                 "Obsaria", "1. Field", Modes)
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Sample Points", "P", "The input points.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Values", "V", "The field values at each sample point.", GH_ParamAccess.list);
            int outsidePin = pManager.AddNumberParameter("Outside Value", "OV",
                "The constant value returned beyond Max Distance. Has no effect unless Max Distance is positive.",
                GH_ParamAccess.item, 0.0);
            pManager[outsidePin].Optional = true;
            pManager.AddIntegerParameter("Nearest Points", "N",
                "Number of nearest sample points blended per query. Higher is smoother and slower.",
                GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Max Distance", "X",
                "How far from the nearest sample the interpolation still applies. " +
                "Zero or negative (the default) means unlimited, so the field interpolates everywhere. " +
                "A positive value returns the Outside Value wherever the nearest sample is farther away " +
                "than this.",
                GH_ParamAccess.item, -1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "The output field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var points = new List<Point3d>();
            var values = new List<double>();
            double outsideValue = 0.0;
            int neighbours = 5;
            double maxDistance = -1.0;

            // The two list reads must succeed. The three item reads after them ignore failure and
            // keep the initial values, which match the registered defaults.
            if (!DA.GetDataList(0, points)) return;
            if (!DA.GetDataList(1, values)) return;
            DA.GetData(2, ref outsideValue);
            DA.GetData(3, ref neighbours);
            DA.GetData(4, ref maxDistance);

            if (points.Count == 0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No sample points supplied.");
                return;
            }
            if (neighbours < 1) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Nearest Points must be at least 1.");
                return;
            }
            // Each point needs exactly one value: 10 points with 9 values is an error, not a
            // truncation.
            if (points.Count != values.Count) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Sample points and values must have the same count.");
                return;
            }

            // Outside Value has no effect unless Max Distance is positive.
            if ((Params.Input[2].SourceCount > 0 || outsideValue != 0.0) && maxDistance <= 0.0) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Outside Value has no effect unless Max Distance is positive.");
            }

            // Any mode name other than the 2D one is treated as 3D.
            int dims = (ModeName == Mode2D) ? 2 : 3;
            if (dims == 3) {
                // Points whose Z extent is at most the tolerance count as flat. For example, with
                // a model tolerance of 0.001, points spanning 0.0005 in Z trigger the note. The
                // check runs only in 3D mode.
                double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? FallbackTolerance;
                var bbox = new BoundingBox(points);
                if (bbox.Max.Z - bbox.Min.Z <= tol)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "The sample points all share one Z height. 2D (XY) mode, from the right-click " +
                        "menu, may be what you want — it drops Z and makes the field constant along it.");
            }

            var pts = new Vector3[points.Count];
            // Coordinates become float, so very large or finely spaced coordinates lose precision.
            for (int j = 0; j < points.Count; j++)
                pts[j] = new Vector3(points[j].X, points[j].Y, points[j].Z);

            var vals = new float[values.Count];
            for (int j = 0; j < values.Count; j++)
                vals[j] = (float)values[j];

            // neighbours is at least 1 here, so the uint cast cannot wrap; a non-positive
            // maxDistance is passed through unchanged.
            var field = new Field(pts, vals, (uint)neighbours, (float)maxDistance, (float)outsideValue, dims);
            DA.SetData(0, new FieldGoo(field));
        }

        /// <summary>
        /// The GUID identifies this component in saved definitions, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1047A396-97D3-482B-B553-2E4B4632B943");
    }
}
