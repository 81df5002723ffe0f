/*
 * Samples a field at one Rhino point and outputs its scalar value and gradient. The point is
 * narrowed from double to float components to build the Vector3 that both EvaluateAtPoint and
 * EvaluateGradientAtPoint take. The gradient is repacked as a Rhino Vector3f for output 1.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;

namespace Obsaria
{
    /// <summary>
    /// Evaluates the implicit function value at a single point.
    /// </summary>
    public class Implicit_EvaluateAtPoint : ObsariaComponent
    {
        public Implicit_EvaluateAtPoint()
          : base("Evaluate", "Eval", "Evaluates the Implicit at the given point.", "Obsaria", "2. Implicit")
        {
        }


        public override GH_Exposure Exposure => GH_Exposure.senary;


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic, so any IField can arrive here; SolveInstance reads it as IField rather than
            // as a specific geometry type.
            pManager.AddGenericParameter("Implicit", "I", "The input implicit.", GH_ParamAccess.item);
            pManager.AddPointParameter("Point", "P", "The evaluation point.", GH_ParamAccess.item);
        }


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Field Value", "V", "The field value.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Gradient", "G", "The gradient at the sample point.", GH_ParamAccess.item);
        }


        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IField tempGeom = null;
            Point3d tempPoint = new Point3d();

            if (!DA.GetData(0, ref tempGeom))
            { return; }

            if (!DA.GetData(1, ref tempPoint))
            { return; }

            // Any Field evaluates — an Implicit itself, or a bare Field.
            Vector3 evalPoint = new Vector3((float)tempPoint.X, (float)tempPoint.Y, (float)tempPoint.Z);
            // Value and gradient are taken at the same float point, so both outputs describe one
            // sample.
            float tempValue = tempGeom.EvaluateAtPoint(evalPoint);
            Vector3 tempGradient = tempGeom.EvaluateGradientAtPoint(evalPoint);

            DA.SetData(0, tempValue);
            DA.SetData(1, new Vector3f(tempGradient.X, tempGradient.Y, tempGradient.Z));
        }


        public override Guid ComponentGuid =>
            new Guid("717C21F6-73B6-4900-B575-C97B53D83216");
    }
}
