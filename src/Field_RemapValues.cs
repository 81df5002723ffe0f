using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Obsaria
{
    /// <summary>
    /// Remaps a field's scalar values from an input range through a transfer curve to
    /// an output range. Pointwise — value-domain only (it reads nothing but the input
    /// value; it neither blends between fields nor remaps coordinates). The right-click
    /// menu picks the curve; because the curve is fixed per node, each node exposes only
    /// the parameters its curve needs:
    ///   * Linear     — ramp, optional Clamp.
    ///   * Smoothstep — C1 ease on [InMin, InMax] -> [OutMin, OutMax].
    ///   * Sigmoid    — smooth S-curve, steepness-controlled, soft symmetric saturation.
    ///   * Gamma      — power curve on the normalised input, exponent-controlled.
    /// </summary>
    public class Field_RemapValues : FieldModalComponent, IGH_VariableParameterComponent
    {
        private const string Linear     = "Linear";
        private const string Smoothstep = "Smoothstep";
        private const string Sigmoid    = "Sigmoid";
        private const string Gamma      = "Gamma";

        private static readonly string[] CurveModes = { Linear, Smoothstep, Sigmoid, Gamma };

        // The fixed remap inputs (0..4) precede an optional, mode-specific control parameter
        // at index 5. It exists only for the modes that use it, so a node never shows a
        // control that does nothing for its curve.
        private const int FixedInputCount = 5;

        public Field_RemapValues()
            : base(
                "Remap Values",
                "ValRemap",
                "Remaps the scalar values of a field from input range [IMin, IMax] to "
                    + "output range [OMin, OMax] through a transfer curve chosen from the "
                    + "right-click menu (Linear, Smoothstep, Sigmoid, Gamma). The curve's "
                    + "parameter (Clamp / Steepness / Exponent) appears as an input for the "
                    + "modes that use it. Pointwise — value-domain only; does not blend "
                    + "between fields and does not remap coordinates.",
                "1. Field",
                CurveModes
            )
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterExtraInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Input Min",
                "IMin",
                "The minimum input value.",
                GH_ParamAccess.item,
                0.0
            );
            pManager.AddNumberParameter(
                "Input Max",
                "IMax",
                "The maximum input value.",
                GH_ParamAccess.item,
                1.0
            );
            pManager.AddNumberParameter(
                "Output Min",
                "OMin",
                "The minimum output value.",
                GH_ParamAccess.item,
                0.0
            );
            pManager.AddNumberParameter(
                "Output Max",
                "OMax",
                "The maximum output value.",
                GH_ParamAccess.item,
                2.0
            );

            // The first mode-specific control (Clamp for Linear). The rest are added,
            // replaced, or removed as the mode changes in OnModeChanged / Read.
            pManager.AddParameter(MakeClampParam());
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FieldGoo inFieldGoo = null;

            double inMinValue = 0.0;
            double inMaxValue = 1.0;
            double outMinValue = 0.0;
            double outMaxValue = 2.0;

            if (!DA.GetData(0, ref inFieldGoo))
                return;

            DA.GetData(1, ref inMinValue);
            DA.GetData(2, ref inMaxValue);
            DA.GetData(3, ref outMinValue);
            DA.GetData(4, ref outMaxValue);

            if (inFieldGoo == null || inFieldGoo.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input field is null.");
                return;
            }

            // A zero-width input range would divide by zero in every curve, so it is rejected with
            // a small tolerance instead of producing infinite or NaN values.
            if (Math.Abs(inMaxValue - inMinValue) < 1e-12)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Input Min and Input Max must differ (the input range cannot be zero-width)."
                );
                return;
            }

            // Linear and Smoothstep combine fields arithmetically, so the range bounds are lifted
            // to constant fields; Sigmoid and Gamma take the raw doubles instead.
            var inMin = Field.Constant((float)inMinValue);
            var inMax = Field.Constant((float)inMaxValue);
            var outMin = Field.Constant((float)outMinValue);
            var outMax = Field.Constant((float)outMaxValue);

            // The control parameter is present only for the modes that declare one; DA
            // indices are positional over the current parameter list, so this holds.
            bool hasModeParam = Params.Input.Count > FixedInputCount;

            Field result;

            try
            {
                switch (ModeName)
                {
                    case Smoothstep:
                        result = BuildSmoothstep(inFieldGoo.Value, inMin, inMax, outMin, outMax);
                        break;

                    case Sigmoid:
                    {
                        double steepness = 6.0;

                        // Without the control parameter the default stays in force, for example 6
                        // for Sigmoid.
                        if (hasModeParam)
                            DA.GetData(FixedInputCount, ref steepness);

                        // Zero steepness makes tanh(k/2) zero in the denominator, and a negative
                        // value flips the curve, so only positive values are accepted.
                        if (steepness <= 0.0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Steepness must be greater than 0.");
                            return;
                        }

                        result = BuildSigmoid(
                            inFieldGoo.Value, steepness,
                            inMinValue, inMaxValue, outMinValue, outMaxValue
                        );
                        break;
                    }

                    case Gamma:
                    {
                        double exponent = 2.0;

                        if (hasModeParam)
                            DA.GetData(FixedInputCount, ref exponent);

                        // A non-positive exponent makes pow(0, g) infinite or constant at the low
                        // end, so only positive values are accepted.
                        if (exponent <= 0.0)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Exponent must be greater than 0.");
                            return;
                        }

                        result = BuildGamma(
                            inFieldGoo.Value, exponent,
                            inMinValue, inMaxValue, outMinValue, outMaxValue
                        );
                        break;
                    }

                    // Any mode name not matched above, including Linear, falls through to the
                    // linear ramp.
                    default: // Linear
                    {
                        bool clamp = false;

                        if (hasModeParam)
                            DA.GetData(FixedInputCount, ref clamp);

                        result = BuildLinear(inFieldGoo.Value, clamp, inMin, inMax, outMin, outMax);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to build remapped field: " + ex.Message);
                return;
            }

            DA.SetData(0, new FieldGoo(result));
        }

        /// <summary>
        /// Brings the mode-specific parameter (optional input at FixedInputCount) in line
        /// with the current mode: Clamp for Linear, Steepness for Sigmoid, Exponent for
        /// Gamma, none for Smoothstep. Params are created directly — never via
        /// CreateParameter — so this can run safely from Read during file load.
        /// </summary>
        private void SyncModeParam()
        {
            string desired = DesiredModeParamName();
            bool hasModeParam = Params.Input.Count > FixedInputCount;
            IGH_Param current = hasModeParam ? Params.Input[Params.Input.Count - 1] : null;

            if (desired == null && !hasModeParam)
                return;

            // If the correct control is already present, it is left in place so its wiring and
            // persistent value survive.
            if (desired != null && hasModeParam && string.Equals(current.Name, desired, StringComparison.Ordinal))
                return;

            // Everything past the fixed inputs is removed so that at most one control remains at
            // the FixedInputCount index.
            while (Params.Input.Count > FixedInputCount)
                Params.UnregisterInputParameter(Params.Input[Params.Input.Count - 1]);

            IGH_Param newParam = CreateModeParam();

            if (newParam != null)
                Params.RegisterInputParam(newParam);

            // Notifies the component that its inputs changed so the node layout refreshes after a
            // swap.
            Params.OnParametersChanged();
        }

        /// <summary>Name of the mode-specific parameter for the current mode, or null.</summary>
        private string DesiredModeParamName()
        {
            switch (ModeName)
            {
                case Linear:     return "Clamp";
                case Sigmoid:    return "Steepness";
                case Gamma:      return "Exponent";
                default:         return null;
            }
        }

        /// <summary>The mode-specific parameter for the current mode, or null (Smoothstep).</summary>
        private IGH_Param CreateModeParam()
        {
            switch (ModeName)
            {
                case Linear:     return MakeClampParam();
                case Sigmoid:    return MakeSteepnessParam();
                case Gamma:      return MakeExponentParam();
                default:         return null;
            }
        }

        private static Param_Boolean MakeClampParam()
        {
            var p = new Param_Boolean
            {
                Name = "Clamp",
                NickName = "C",
                Description = "Clamp output to [OMin, OMax]. Off = extrapolate past the range (default; the classic behaviour)."
            };
            p.Access = GH_ParamAccess.item;
            p.Optional = true;
            p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Boolean(false));
            return p;
        }

        private static Param_Number MakeSteepnessParam()
        {
            var p = new Param_Number
            {
                Name = "Steepness",
                NickName = "K",
                Description = "Sigmoid steepness. Higher = sharper central transition, approaching a step; toward 1 it relaxes to the linear ramp."
            };
            p.Access = GH_ParamAccess.item;
            p.Optional = true;
            p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Number(6.0));
            return p;
        }

        private static Param_Number MakeExponentParam()
        {
            var p = new Param_Number
            {
                Name = "Exponent",
                NickName = "G",
                Description = "Gamma exponent. Below 1 biases toward the output max (ease-out); above 1 toward the output min (ease-in)."
            };
            p.Access = GH_ParamAccess.item;
            p.Optional = true;
            p.PersistentData.Append(new Grasshopper.Kernel.Types.GH_Number(2.0));
            return p;
        }

        protected override void OnModeChanged()
        {
            SyncModeParam();
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The base restores the mode first; syncing afterwards makes the control match that
            // restored mode.
            bool read = base.Read(reader);

            // Reconcile the mode param with the mode restored from the document.
            SyncModeParam();

            return read;
        }

        // The mode-specific input is added automatically; users should not add/remove.
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;

        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;

        /// <summary>
        /// Insertion is refused above, so this factory only has to satisfy the interface.
        /// </summary>
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_Number();

        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance() { }

        // ---- curve builders -------------------------------------------------

        private static Field BuildLinear(Field field, bool clamp, Field x0, Field x1, Field y0, Field y1)
        {
            // Without clamping the ramp extrapolates: with the default range [0,1] to [0,2], input
            // 1.5 gives 3.
            if (!clamp)
                return y0 + (field - x0) * (y1 - y0) / (x1 - x0);

            // t is held in [0,1], so the output stays between OMin and OMax.
            var t = Field.Max(Field.Min((field - x0) / (x1 - x0), Field.Constant(1.0f)), Field.Constant(0.0f));
            return y0 + t * (y1 - y0);
        }

        private static Field BuildSmoothstep(Field field, Field x0, Field x1, Field y0, Field y1)
        {
            var t = Field.Max(Field.Min((field - x0) / (x1 - x0), Field.Constant(1.0f)), Field.Constant(0.0f));
            // s = 3t² − 2t³ has zero slope at both ends; t = 0.5 gives 0.5, halfway between OMin
            // and OMax.
            var s = (t * t) * (Field.Constant(3.0f) - Field.Constant(2.0f) * t);
            return y0 + s * (y1 - y0);
        }

        private static Field BuildSigmoid(
            Field field, double steepness,
            double inMin, double inMax, double outMin, double outMax)
        {
            // Names map by position to values and slots; "field" reads from the slot, and NaN only
            // fills its place in the values array.
            var names = new[] { "field", "k", "imin", "imax", "omin", "omax" };
            var values = new[]
            {
                float.NaN,
                (float)steepness,
                (float)inMin,
                (float)inMax,
                (float)outMin,
                (float)outMax
            };
            var slots = new Field[] { field, null, null, null, null, null };

            // w = (1 + tanh(k*(t-0.5))/tanh(k/2)) / 2 — symmetric soft saturation.
            return Field.FromExpression(
                "omin + (0.5 + 0.5*tanh(k*(clamp((field - imin)/(imax - imin), 0, 1) - 0.5))/tanh(k/2)) * (omax - omin)",
                names, values, slots);
        }

        private static Field BuildGamma(
            Field field, double exponent,
            double inMin, double inMax, double outMin, double outMax)
        {
            var names = new[] { "field", "g", "imin", "imax", "omin", "omax" };
            var values = new[]
            {
                float.NaN,
                (float)exponent,
                (float)inMin,
                (float)inMax,
                (float)outMin,
                (float)outMax
            };
            var slots = new Field[] { field, null, null, null, null, null };

            // With g=2, a normalised input of 0.5 maps a quarter of the way from OMin to OMax.
            return Field.FromExpression(
                "omin + pow(clamp((field - imin)/(imax - imin), 0, 1), g) * (omax - omin)",
                names, values, slots);
        }

        public override Guid ComponentGuid => new Guid("19EA5595-E1F8-40F9-A007-8CF7B191A192");
    }
}
