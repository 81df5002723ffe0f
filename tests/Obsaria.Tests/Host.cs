using System.Collections;
using System.Reflection;
using Grasshopper.Kernel.Data;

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
}
