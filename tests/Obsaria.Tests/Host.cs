using System.Collections;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Rhino.Display;

namespace Obsaria.Tests;

/// <summary>
/// Runs a component's job as Grasshopper does, behind the licence gate: inputs go on the
/// parameters and SolveInstance is called with the host's data access.
/// </summary>
internal static class Host
{
    private static readonly MethodInfo SolveInstance =
        typeof(GH_Component).GetMethod("SolveInstance", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>Sets input i to inputs[i] (a list when it is an IEnumerable other than a string; null leaves it empty) and solves once.</summary>
    public static T Solve<T>(T component, params object[] inputs) where T : GH_Component
    {
        for (int i = 0; i < inputs.Length; i++)
        {
            IGH_Param param = component.Params.Input[i];
            param.ClearData();
            if (inputs[i] is IEnumerable list && inputs[i] is not string)
                param.AddVolatileDataList(new GH_Path(0), list);
            else if (inputs[i] != null)
                param.AddVolatileData(new GH_Path(0), 0, inputs[i]);
        }
        foreach (IGH_Param output in component.Params.Output)
            output.ClearData();
        component.ClearRuntimeMessages();
        try
        {
            SolveInstance.Invoke(component, new object[] { new GH_StructureIterator(component) });
        }
        catch (TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        return component;
    }

    /// <summary>The values on output i, unwrapped from their goo.</summary>
    public static List<object> Outputs(GH_Component component, int index = 0) =>
        component.Params.Output[index].VolatileData.AllData(true).Select(goo => goo.ScriptVariable()).ToList();

    /// <summary>The single value on output i.</summary>
    public static T Output<T>(GH_Component component, int index = 0) => (T)Outputs(component, index).Single();

    public static IList<string> Messages(GH_Component component, GH_RuntimeMessageLevel level) =>
        component.RuntimeMessages(level);

    /// <summary>Clicks the item of an object's right-click menu that has the given text.</summary>
    public static void Click(GH_DocumentObject obj, string text)
    {
        var menu = new ToolStripDropDown();
        obj.AppendAdditionalMenuItems(menu);
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text).PerformClick();
    }

    /// <summary>Preview arguments of a shaded viewport drawing into the display.</summary>
    public static IGH_PreviewArgs PreviewArgs(DisplayPipeline display) =>
        new GH_PreviewArgs(null, display, new RhinoViewport(), 1, System.Drawing.Color.Black, System.Drawing.Color.Green,
            new DisplayMaterial(), new DisplayMaterial());

    /// <summary>The box between the corners as six outward quads; without its +X face when open.</summary>
    public static Rhino.Geometry.Mesh BoxMesh(Point3d min, Point3d max, bool closed = true)
    {
        var mesh = new Rhino.Geometry.Mesh();
        for (int j = 0; j < 8; j++)
            mesh.Vertices.Add(new Point3d((j & 1) == 0 ? min.X : max.X, (j & 2) == 0 ? min.Y : max.Y, (j & 4) == 0 ? min.Z : max.Z));
        mesh.Faces.AddFace(0, 2, 3, 1);
        mesh.Faces.AddFace(4, 5, 7, 6);
        mesh.Faces.AddFace(0, 1, 5, 4);
        mesh.Faces.AddFace(2, 6, 7, 3);
        mesh.Faces.AddFace(0, 4, 6, 2);
        if (closed) mesh.Faces.AddFace(1, 3, 7, 5);
        return mesh;
    }
}
