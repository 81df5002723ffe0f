/*
 * Turns a user-typed expression into a Field and binds every input after the first as a named
 * variable. SolveInstance walks those inputs in order. Points and vectors become text of the form
 * `let name = vec3(...) in ` placed before the expression. Numbers and Fields go into three
 * parallel arrays of names, scalars and fields, which Field.FromExpression receives along with the
 * combined text. When the engine rejects the text, the column in its message is shifted back by
 * the prefix width so that it points into what the user typed.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Obsaria
{
    public class Field_FromExpression : FieldComponent, IGH_VariableParameterComponent
    {
        public Field_FromExpression()
          : base("Field From Expression",
                 "FieldFromExp",
                 "Creates a field from a math expression. " +
                 "Use 'x', 'y', 'z' for the Cartesian point and named inputs as variables. " +
                 "Standard '+' / '-' adds Number inputs; right-click → 'Add Field input' " +
                 "adds a Field-typed input that wires from another Field component. " +
                 "Rename each input via right-click → Set Nickname to use it in the expression.",
                 "1. Field", ComponentType.Field, "Ex")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default is the distance from the origin minus 1: negative inside the unit
            // sphere, zero on it, positive outside.
            pManager.AddTextParameter("Expression", "Ex", "Math expression",
                GH_ParamAccess.item, "sqrt(x*x + y*y + z*z) - 1");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FieldParam(), "Field", "F", "Parsed expression as a Field.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string expression = null;
            if (!DA.GetData(0, ref expression)) return;
            // A blank expression is reported here instead of being sent to the parser.
            if (string.IsNullOrWhiteSpace(expression))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Expression is empty.");
                return;
            }

            // These are parallel lists: entry k of each belongs to the same input, so every branch
            // that adds a name must also add exactly one scalar and one field.
            var bindingNames = new List<string>();
            var bindingScalars = new List<float>();
            var bindingFields = new List<Field>();

            // Point and vector bindings are emitted as a `let name = vec3(...) in ` prefix.
            var prefix = new StringBuilder();

            // Index 0 is the Expression. Later inputs are bound in panel order, which is also the
            // order of the let bindings in the prefix.
            for (int i = 1; i < Params.Input.Count; i++)
            {
                var p = Params.Input[i];
                // The nickname wins, so Set Nickname renames the variable; the full name is used
                // only when the nickname is empty.
                string name = string.IsNullOrEmpty(p.NickName) ? p.Name : p.NickName;
                if (string.IsNullOrWhiteSpace(name))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Input {i} has no name. Rename it (right-click → Set Nickname) to use it as a variable.");
                    return;
                }
                // The check is case-sensitive: 'pi' or 'X' pass, while 'PI' and 'x' are rejected.
                if (IsReservedName(name))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Input '{name}' uses a reserved name (x, y, z, PI, E, TAU). Rename it.");
                    return;
                }

                // Point and vector inputs are not added to the binding arrays; they reach the
                // engine only as text in the prefix.
                if (p is Param_Point)
                {
                    var pt = Point3d.Unset;
                    // Any missing variable stops the whole solve, so one unwired input leaves the
                    // output empty with an error.
                    if (!DA.GetData(i, ref pt))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Missing point on input '{name}'.");
                        return;
                    }
                    AppendGeometryBinding(prefix, name, pt.X, pt.Y, pt.Z);
                }
                else if (p is Param_Vector)
                {
                    var v = Vector3d.Unset;
                    if (!DA.GetData(i, ref v))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Missing vector on input '{name}'.");
                        return;
                    }
                    AppendGeometryBinding(prefix, name, v.X, v.Y, v.Z);
                }
                else if (p is FieldParam)
                {
                    FieldGoo goo = null;
                    if (!DA.GetData(i, ref goo))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Missing Field on input '{name}'.");
                        return;
                    }
                    bindingNames.Add(name);
                    bindingFields.Add(goo?.Value);
                    bindingScalars.Add(float.NaN); // placeholder; the Field carries the value
                }
                else
                {
                    double scalar = 0;
                    if (!DA.GetData(i, ref scalar))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            $"Missing data on input '{name}'.");
                        return;
                    }
                    bindingNames.Add(name);
                    // The value is narrowed to float, so a number keeps only about seven
                    // significant digits.
                    bindingScalars.Add((float)scalar);
                    bindingFields.Add(null);
                }
            }

            // Combine prefix + expression for the engine.
            string fullExpression = prefix.Length > 0 ? prefix + expression : expression;

            // Width of the binding prefix in front of the user's expression.
            int expressionColumnOffset = prefix.Length;

            // Only an InvalidOperationException gets its column shifted as a parse error; any
            // other exception is reported as unexpected with its raw message.
            try
            {
                var field = Field.FromExpression(fullExpression, bindingNames.ToArray(), bindingScalars.ToArray(), bindingFields.ToArray());
                DA.SetData(0, new FieldGoo(field));
            }
            catch (InvalidOperationException ex)
            {
                // Parse-error columns count the binding prefix; shift them back so
                // they point at the user's expression.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ShiftErrorColumn(ex.Message, expressionColumnOffset));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Unexpected error: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison against the same six names the error message
        /// lists.
        /// </summary>
        private static bool IsReservedName(string name) =>
            name == "x" || name == "y" || name == "z" ||
            name == "PI" || name == "E" || name == "TAU";

        private static string Fmt(double v)
        {
            // Emit a float literal, always with a decimal point; non-finite values become 0.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "0.0";
            // Invariant culture keeps '.' as the separator under any system locale. The pattern
            // gives one to 17 fraction digits, so 2 becomes "2.0", 0.25 stays "0.25" and 1e-20
            // rounds to "0.0".
            return v.ToString("0.0################", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        private void AppendGeometryBinding(StringBuilder prefix, string name, double x, double y, double z)
        {
            // A non-finite coordinate is written as 0 by Fmt. Warn, but keep evaluating.
            if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Input '{name}' has a non-finite coordinate; substituting 0 for it.");

            // Each binding wraps all later text. For example, a point p at (1, 2, 3) adds "let p =
            // vec3(1.0, 2.0, 3.0) in ", and the next binding nests inside it.
            prefix.Append($"let {name} = vec3({Fmt(x)}, {Fmt(y)}, {Fmt(z)}) in ");
        }

        // Shifts "at column N" in a parse error back by the width of the binding prefix, since the
        // expression the user sees excludes the internal `let ... in` binding header.
        private static string ShiftErrorColumn(string message, int offset)
        {
            // With no prefix there is nothing to shift, and a null message passes through
            // unchanged.
            if (offset <= 0 || message == null) return message;
            const string marker = "at column ";
            // Uses the last occurrence, and the rest of the message must parse as a number once
            // trimmed. With offset 40, "... at column 45" becomes "... at column 5"; any trailing
            // text leaves the message unchanged.
            int idx = message.LastIndexOf(marker, StringComparison.Ordinal);
            if (idx < 0) return message;
            int start = idx + marker.Length;
            if (!int.TryParse(message.Substring(start).Trim(), out int col)) return message;
            // Clamped to 1 so that a column inside the prefix, such as 12 with offset 40, reports
            // 1 rather than a negative column.
            int shifted = Math.Max(1, col - offset);
            return message.Substring(0, start) + shifted;
        }

        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            // Context menu entries for adding typed inputs.
            Menu_AppendSeparator(menu);
            // Each entry only adds the param. The param's class decides which branch of
            // SolveInstance reads it, and NextUnusedNickname supplies its variable name.
            Menu_AppendItem(menu, "Add Field input", (s, e) =>
                AddTypedInput(new FieldParam(),
                    "Field-typed variable. The wired Field's value is sampled and bound to this name in the expression."));
            Menu_AppendItem(menu, "Add Point input", (s, e) =>
                AddTypedInput(new Param_Point(),
                    "Point-typed variable. The point's (x, y, z) bind to this name as a vec3 in the expression."));
            Menu_AppendItem(menu, "Add Vector input", (s, e) =>
                AddTypedInput(new Param_Vector(),
                    "Vector-typed variable. The vector's (x, y, z) bind to this name as a vec3 in the expression."));
        }

        private void AddTypedInput(IGH_Param p, string description)
        {
            string nick = NextUnusedNickname();
            p.Name = nick;
            p.NickName = nick;
            p.Description = description;
            p.Access = GH_ParamAccess.item;
            // RegisterInputParam appends the param after the existing inputs; OnParametersChanged
            // then refreshes the component's layout, and ExpireSolution(true) recomputes with the
            // new input.
            Params.RegisterInputParam(p);
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        // ---------- IGH_VariableParameterComponent implementation ----------

        public bool CanInsertParameter(GH_ParameterSide side, int index)
            => side == GH_ParameterSide.Input && index >= 1;

        /// <summary>
        /// Index 0, the Expression input, can't be removed and nothing can be placed before it;
        /// outputs can't be added or removed.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index)
            => side == GH_ParameterSide.Input && index >= 1;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            // Returns a Number-typed param by default.
            string nick = NextUnusedNickname();
            // A Number param falls through to the scalar branch of SolveInstance.
            var p = new Param_Number
            {
                Name = nick,
                NickName = nick,
                Description = "Numeric variable referenced from the equation by this input's nickname.",
            };
            p.Access = GH_ParamAccess.item;
            return p;
        }

        /// <summary>
        /// Removal is always allowed, since the component keeps no per-input state to clean up.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        /// <summary>
        /// There is nothing to maintain: names are fixed when each param is created and read afresh
        /// on every solve.
        /// </summary>
        public void VariableParameterMaintenance() { }

        // Generates an unused nickname of the form "v1", "v2", ... checked against
        // existing input nicknames/names so new params don't collide.
        private string NextUnusedNickname()
        {
            // Both names and nicknames count as taken, so with inputs v1 and v3 the next candidate
            // is v2.
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in Params.Input)
            {
                if (!string.IsNullOrEmpty(p.NickName)) used.Add(p.NickName);
                if (!string.IsNullOrEmpty(p.Name)) used.Add(p.Name);
            }
            for (int i = 1; i < 10000; i++)
            {
                string candidate = "v" + i;
                if (!used.Contains(candidate)) return candidate;
            }
            // Reached only when v1 through v9999 are all in use.
            return "v";
        }

        /// <summary>
        /// The GUID identifies this component in saved definitions, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7E5A1C42-3F8D-4B19-9AE0-8D2C5F1B7E03");
    }
}
