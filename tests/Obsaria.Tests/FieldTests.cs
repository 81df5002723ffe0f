/*
 * Tests for the field library and its Grasshopper components. Each test either builds a Field
 * directly or solves a component through Host, then samples the resulting field at a few points
 * and compares against values worked out by hand. Host.Solve fills inputs in parameter order, so
 * the input arrays follow each component's parameter layout. Host.Click picks a menu mode before
 * solving, because the mode decides which inputs exist. Further tests cover expression errors and
 * their columns, saving and reading through a GH_LooseChunk, parameter casts and the menu's
 * constant box, transforms, contours, gradients and tight bounds.
 */
using System.Reflection;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Obsaria.Tests;

public class FieldTests
{
    /// <summary>
    /// Query coordinates are narrowed to a float Vector3, so every expected value is a float and
    /// most comparisons give a decimal precision.
    /// </summary>
    private static float At(Field field, double x, double y, double z) =>
        field.EvaluateAtPoint(new Vector3(x, y, z));

    /// <summary>
    /// Host.Output calls Single, so this throws unless output 0 holds exactly one item.
    /// </summary>
    private static float OutputAt(GH_Component component, double x, double y, double z) =>
        At(Host.Output<Field>(component), x, y, z);

    private static FieldGoo Goo(Field field) => new FieldGoo(field);

    [Fact]
    public void ConstantIsTheSameEverywhere()
    {
        var component = Host.Solve(new Field_Constant(), 2.5);
        Assert.Equal(2.5f, OutputAt(component, 0, 0, 0));
        Assert.Equal(2.5f, OutputAt(component, -7, 3, 100));
    }

    [Theory]
    [InlineData(typeof(Field_X), 1f)]
    [InlineData(typeof(Field_Y), -2f)]
    [InlineData(typeof(Field_Z), 3f)]
    public void CoordinateFieldsReadTheirAxis(Type type, float expected)
    {
        // The query point (1, −2, 3) has three distinct coordinates, so a component reading the
        // wrong axis gives a different value.
        var component = Host.Solve((GH_Component)Activator.CreateInstance(type));
        Assert.Equal(expected, OutputAt(component, 1, -2, 3));
    }

    [Fact]
    public void ExpressionBindsNumberFieldPointAndVectorInputs()
    {
        var component = new Field_FromExpression();
        // Index 0 is already the Ex input, so this number parameter becomes v1, and each menu
        // click appends the next vN.
        component.Params.RegisterInputParam(component.CreateParameter(GH_ParameterSide.Input, 1)); // v1, a number
        Host.Click(component, "Add Field input");  // v2
        Host.Click(component, "Add Point input");  // v3
        Host.Click(component, "Add Vector input"); // v4
        Assert.Equal(new[] { "Ex", "v1", "v2", "v3", "v4" }, component.Params.Input.Select(p => p.NickName));

        // Values go in the same order as Ex, v1…v4; the field input v2 is X, which is 1 at the
        // query point.
        Host.Solve(component, "v1*v2 + dot(v3, v4) + length(vec3(x, y, z) - v3)",
            2.0, Goo(Field.X()), new Point3d(1, 2, 3), new Vector3d(0, 0, 1));

        // At (1, 2, 5): 2·1 + 3 + |(0, 0, 2)| = 7.
        Assert.Equal(7f, OutputAt(component, 1, 2, 5), 4);
        Assert.Empty(Host.Messages(component, GH_RuntimeMessageLevel.Error));

        // The column counts the user's text, not the point and vector bindings put before it.
        Host.Solve(component, "x + foo", 2.0, Goo(Field.X()), new Point3d(1, 2, 3), new Vector3d(0, 0, 1));
        // "x + foo" has 'f' as its fifth character, counting from 1. A parse error leaves the
        // output empty and posts a single error message.
        Assert.Empty(Host.Outputs(component));
        Assert.Equal(new[] { "unknown identifier 'foo' at column 5" }, Host.Messages(component, GH_RuntimeMessageLevel.Error));
    }

    [Theory]
    [InlineData("3D", 5, -1.0, 1.902439f)]      // (1/9.25 + 3/11.25) / (1/9.25 + 1/11.25)
    [InlineData("2D (XY)", 5, -1.0, 1.2f)]      // Z is ignored: d = 0.5 and 1.5
    [InlineData("3D", 5, 2.0, -5f)]             // the nearest sample is 3.04 away, past Max Distance
    [InlineData("3D", 1, -1.0, 1f)]             // one neighbour: the nearest sample's value
    public void FieldFromPointsBlendsTheNearestSamples(string mode, int nearest, double maxDistance, float expected)
    {
        var component = new Field_FromPoints();
        // The mode is clicked before solving because it decides how distance is measured.
        Host.Click(component, mode);
        var points = new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0) };
        // Inputs are points, their values, a fallback value, the neighbour count and Max Distance.
        // Row three sees −5 because √9.25 ≈ 3.04 exceeds Max Distance 2. Rows with −1 blend both
        // samples.
        Host.Solve(component, points, new[] { 1.0, 3.0 }, -5.0, nearest, maxDistance);

        Assert.Equal(expected, OutputAt(component, 0.5, 0, 3), 4);
        // Querying exactly on a sample returns that sample's value, even though its distance is
        // zero.
        Assert.Equal(1f, OutputAt(component, 0, 0, 0), 4);
    }

    [Theory]
    [InlineData(typeof(Field_Add), 5f)]        // list inputs: X, Y and 4
    [InlineData(typeof(Field_Multiply), -24f)]
    [InlineData(typeof(Field_Min), -2f)]
    [InlineData(typeof(Field_Max), 4f)]
    [InlineData(typeof(Field_Subtract), 5f)]   // two inputs: X and Y
    [InlineData(typeof(Field_Divide), -1.5f)]
    public void ArithmeticComponentsCombineValues(Type type, float expected)
    {
        var component = (GH_Component)Activator.CreateInstance(type);
        // The list components take every field on one list input; the others take two separate
        // field inputs.
        if (component is FieldLISOComponent)
            Host.Solve(component, (object)new[] { Goo(Field.X()), Goo(Field.Y()), Goo(Field.Constant(4f)) });
        else
            Host.Solve(component, Goo(Field.X()), Goo(Field.Y()));
        // At (3, −2, 0), X = 3 and Y = −2, so Add gives 3 − 2 + 4 = 5 and Divide gives 3 / −2 =
        // −1.5.
        Assert.Equal(expected, OutputAt(component, 3, -2, 0), 5);
    }

    [Theory]
    [InlineData(typeof(Field_Abs), -2.0, 2f)]
    [InlineData(typeof(Field_Pow), 3.0, 27f, 3)]
    [InlineData(typeof(Field_NthRoot), -8.0, -2f, 3)]
    [InlineData(typeof(Field_Gaussian), 1.5, 1.2130613f, 2.0, 1.0, 0.5)] // 2·exp(−0.25 / 0.5)
    public void OneFieldComponentsMapValues(Type type, double x, float expected, params object[] extras)
    {
        // Extra inputs follow the field. Pow with 3 gives 3³ = 27, and NthRoot with 3 takes the
        // real cube root of −8, which is −2.
        var inputs = new object[] { Goo(Field.X()) }.Concat(extras).ToArray();
        var component = Host.Solve((GH_Component)Activator.CreateInstance(type), inputs);
        Assert.Equal(expected, OutputAt(component, x, 0, 0), 5);
    }

    [Fact]
    public void RemapCoordinatesSamplesTheFieldAtTheRemappedPoint()
    {
        // F = X read at (Z, X, X): the value is the query's Z.
        var component = Host.Solve(new Field_CoordRemap(), Goo(Field.X()), Goo(Field.Z()), Goo(Field.X()), Goo(Field.X()));
        // At (1, 2, 3) the remapped point is (3, 1, 1), whose X is 3.
        Assert.Equal(3f, OutputAt(component, 1, 2, 3));
    }

    [Theory]
    [InlineData("Linear", 0.5f, false)]
    [InlineData("Smoothstep", 0.3125f, null)]   // 2·(3t² − 2t³), t = 0.25
    [InlineData("Sigmoid", 0.2099872f, 4.0)]    // 2·(0.5 + 0.5·tanh(4·(0.25 − 0.5))/tanh(2))
    [InlineData("Gamma", 0.03125f, 3.0)]        // 2·0.25³
    public void RemapValuesFollowsItsCurve(string mode, float expected, object control)
    {
        var component = new Field_RemapValues();
        Host.Click(component, mode);
        // The inputs are the field, source range 0 to 1 and target range 0 to 2, so the query x =
        // 0.25 maps to t = 0.25. Smoothstep is the only mode here that takes no sixth input.
        var inputs = new List<object> { Goo(Field.X()), 0.0, 1.0, 0.0, 2.0 };
        if (control != null)
            inputs.Add(control);
        Assert.Equal(inputs.Count, component.Params.Input.Count);
        Host.Solve(component, inputs.ToArray());

        Assert.Equal(expected, OutputAt(component, 0.25, 0, 0), 5);
        // With its control false, Linear maps x = 1.5 to 3, beyond the target range. The curved
        // modes give 2 there.
        Assert.Equal(mode == "Linear" ? 3f : 2f, OutputAt(component, 1.5, 0, 0), 5);
    }

    [Theory]
    [InlineData("Sigmoid", "Steepness", 0.0903533f)]  // default steepness 6: 2·(0.5 + 0.5·tanh(−1.5)/tanh(3))
    [InlineData("Gamma", "Exponent", 0.125f)]         // default exponent 2: 2·0.25²
    public void RemapValuesReadBackKeepsItsModeAndControl(string mode, string control, float expected)
    {
        var saved = new Field_RemapValues();
        Host.Click(saved, mode);
        var chunk = new GH_LooseChunk("component");
        // Only the chunk carries the clicked mode across to the fresh component, so Read must
        // restore both the Message and the sixth input.
        saved.Write(chunk);

        var read = new Field_RemapValues();
        read.Read(chunk);
        Assert.Equal(mode, read.Message);
        Assert.Equal(control, Assert.IsType<Param_Number>(read.Params.Input.Last()).Name);

        // Solve below fills only the first five inputs, so the control input is filled from its
        // own default data first.
        read.Params.Input.Last().CollectData();
        Host.Solve(read, Goo(Field.X()), 0.0, 1.0, 0.0, 2.0);
        Assert.Equal(expected, OutputAt(read, 0.25, 0, 0), 5);
    }

    /// <summary>
    /// Each row gives the data, the query x and Abs's value at (x, 3, 0). The point (1, 0, 0) and
    /// the line's midpoint both lie 3 away. At x = 1.5 the polyline's nearest segment, from (1, 0)
    /// to (1, 5), is 0.5 away.
    /// </summary>
    public static IEnumerable<object[]> FieldCasts => new[]
    {
        new object[] { 2.5, 0.0, 2.5f },
        new object[] { new GH_Point(new Point3d(1, 0, 0)), 1.0, 3f },
        new object[] { new GH_Line(new Line(new Point3d(0, 0, 0), new Point3d(2, 0, 0))), 1.0, 3f },
        new object[] { new GH_Curve(new PolylineCurve(new[] { new Point3d(-1, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 5, 0) })), 1.5, 0.5f },
    };

    [Theory]
    [MemberData(nameof(FieldCasts))]
    public void FieldParameterCastsNumbersPointsLinesAndPolylines(object data, double x, float expected)
    {
        // Through an Abs component, as a wire from another component would deliver it: distance at (x, 3, 0).
        var component = Host.Solve(new Field_Abs(), data);
        Assert.Equal(expected, OutputAt(component, x, 3, 0), 5);
    }

    [Fact]
    public void FieldParameterMenuBoxSetsAConstant()
    {
        var param = new FieldParam();
        SetConstantBox(param, "abc", Keys.Return);
        // Text that does not parse as a number sets nothing.
        Assert.Equal(0, param.PersistentDataCount);

        SetConstantBox(param, "2.5", Keys.Return);
        FieldGoo goo = param.PersistentData.get_FirstItem(true);
        Assert.Equal(2.5, goo.ConstantValue);
        Assert.Equal(2.5f, At(goo.Value, 4, 5, 6));
        Assert.Equal("2.5", SetConstantBox(param, "7", Keys.Escape)); // reopened with the value; Escape keeps it
        Assert.Equal(2.5, param.PersistentData.get_FirstItem(true).ConstantValue);
    }

    // Opens the parameter's menu, types into the "Set a constant value" box and presses a key;
    // returns the text the box opened with.
    private static string SetConstantBox(FieldParam param, string text, Keys key)
    {
        // A fresh menu is built on every call, so the box opens with the parameter's current
        // constant.
        var menu = new ToolStripDropDown();
        param.AppendAdditionalMenuItems(menu);
        var item = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Set a constant value");
        var box = item.DropDown.Items.OfType<ToolStripTextBox>().Single();
        string opened = box.Text;
        box.Text = text;
        // OnKeyDown is protected, so it is called by reflection to simulate the key press.
        typeof(ToolStripTextBox).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(box, new object[] { new KeyEventArgs(key) });
        return opened;
    }

    [Fact]
    public void GrasshopperTransformMovesTheField()
    {
        // Turn a quarter about Z, then move 1 along X: the value at a point is X at the point moved back.
        Transform xf = Transform.Translation(1, 0, 0) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
        var moved = (FieldGoo)Goo(Field.X()).Transform(xf);
        Assert.Equal(2f, At(moved.Value, 1, 2, 0), 5);  // back: (0, 2) → rotate −90° → (2, 0)
        // (1, 0) moved back by −1 is the origin, which stays put under the rotation, so X is 0.
        Assert.Equal(0f, At(moved.Value, 1, 0, 0), 5);
    }

    [Theory]
    [InlineData("x +", "unexpected end of expression at column 4")]
    [InlineData("foo + 1", "unknown identifier 'foo' at column 1")]
    [InlineData("sin(1, 2)", "'sin' takes 1 argument, not 2 at column 1")]
    [InlineData("2 * (x", "expected ')' but the expression ends at column 7")]
    [InlineData("vec3(1, 2, 3)", "the expression gives a vector, not a number at column 1")]
    [InlineData("let a = vec3(1.0, 2.0, 3.0) in a * a", "cannot multiply two vectors (use dot or cross) at column 34")]
    [InlineData("v + 1", "variable 'v' has no value at column 1")]
    public void ExpressionErrorsNameTheColumn(string expression, string message)
    {
        // "v" is declared, but with a NaN value and a null field, which produces the last row's
        // error. The columns count from 1; in the let row, column 34 is the '*'. Errors at the end
        // ("x +", "2 * (x") point one past the last character.
        var e = Assert.Throws<InvalidOperationException>(() =>
            Field.FromExpression(expression, new[] { "v" }, new[] { float.NaN }, new Field[] { null }));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData("2^3^2", 512f)]
    [InlineData("-2^2", -4f)]
    [InlineData("2^-1 + 1e-1", 0.6f)]
    [InlineData("let a = vec3(1.0, 2.0, 3.0) in a.y + cross(a, vec3(0, 0, 1)).x + length(normalize(a))", 5f)]
    [InlineData("clamp(x, 0, 1) + mod(-1, 3) + min(PI, E) + floor(TAU)", 11.7182817f)]
    public void ExpressionOperatorsAndFunctions(string expression, float expected)
    {
        // Each row is evaluated at x = 4. 2^3^2 groups to the right as 2⁹, and −2^2 is −(2²). The
        // let row gives 2 + 2 + 1, because cross((1, 2, 3), (0, 0, 1)) = (2, −1, 0). The last row
        // gives 1 + 2 + e + 6.
        Field field = Field.FromExpression(expression, new string[0], new float[0]);
        Assert.Equal(expected, At(field, 4, 0, 0), 5);
    }

    [Theory]
    [InlineData(3, -2.0, -8f, false)]
    [InlineData(-2, -2.0, 0.25f, false)]
    [InlineData(3, -8.0, -2f, true)]
    [InlineData(-3, -8.0, -0.5f, true)]
    [InlineData(2, -4.0, float.NaN, true)]
    public void PowerAndRootOfNegativeValues(int n, double x, float expected, bool root)
    {
        // Odd roots of negatives keep the sign: the −3rd root of −8 is 1/(−2). An even root of −4
        // has no real value, hence NaN.
        Field field = root ? Field.NthRoot(Field.X(), n) : Field.Pow(Field.X(), n);
        Assert.Equal(expected, At(field, x, 0, 0), 5);
    }

    [Fact]
    public void ZerothRootIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => Field.NthRoot(Field.X(), 0));
    }

    [Fact]
    public void ContourOfACircleIsOneClosedLoopOnTheMidPlane()
    {
        // The zero set is the unit circle in every Z slice; the single loop is expected on the
        // region's middle plane, z = 2.
        Field circle = Field.FromExpression("sqrt(x*x + y*y) - 1", new string[0], new float[0]);
        var region = new Region(new Vector3(-2f, -2f, 0f), new Vector3(2f, 2f, 4f));

        Polyline loop = Assert.Single(circle.GenerateContours(region, 0.05f));
        Assert.True(loop.Count > 100);
        Assert.Equal(loop[0], loop[loop.Count - 1]);
        Assert.All(loop, p => Assert.Equal(1.0, Math.Sqrt(p.X * p.X + p.Y * p.Y), 3));
        Assert.All(loop, p => Assert.Equal(2.0, p.Z));

        // A constant field of 1 never reaches zero, so it yields no contours.
        Assert.Empty(Field.Constant(1f).GenerateContours(region, 0.05f));
    }

    [Fact]
    public void GradientOfADistanceIsTheUnitDirection()
    {
        Field sphere = Field.FromExpression("length(vec3(x, y, z)) - 1", new string[0], new float[0]);
        // For |p| − 1 the gradient is p / |p|, so (3, 4, 0) gives (0.6, 0.8, 0) and (0, 0, −2)
        // gives (0, 0, −1).
        Vector3 g = sphere.EvaluateGradientAtPoint(new Vector3(3f, 4f, 0f));
        Vector3[] many = sphere.EvaluateGradientAtPoints(new[] { new Vector3(3f, 4f, 0f), new Vector3(0f, 0f, -2f) });

        Assert.Equal((0.6, 0.8, 0.0), (Math.Round(g.X, 3), Math.Round(g.Y, 3), Math.Round(g.Z, 3)));
        Assert.Equal((0.0, 0.0, -1.0), (Math.Round(many[1].X, 3), Math.Round(many[1].Y, 3), Math.Round(many[1].Z, 3)));
    }

    [Fact]
    public void TightBoundsCloseOnTheNegativeRegion()
    {
        Field sphere = Field.FromExpression("sqrt((x-1)^2 + y*y + z*z) - 1", new string[0], new float[0]);
        var seed = new BoundingBox(-10, -10, -10, 10, 10, 10);

        Assert.True(sphere.TryTightBounds(seed, 8, out BoundingBox tight));
        // The sphere's box [0, 2] × [−1, 1]² within a few leaf cells (20 / 2⁸ = 0.08).
        Assert.InRange(tight.Min.X, -0.2, 0.0);
        Assert.InRange(tight.Max.X, 2.0, 2.2);
        Assert.InRange(tight.Min.Y, -1.2, -1.0);
        Assert.InRange(tight.Max.Z, 1.0, 1.2);

        // A constant 5 is never negative, so the search fails and hands back the seed unchanged.
        Assert.False(Field.Constant(5f).TryTightBounds(seed, 8, out BoundingBox none));
        Assert.Equal(seed, none);
    }
}
