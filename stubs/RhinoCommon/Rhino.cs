// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// The application, the document, the command-line prompt and the main window; Rhino itself does not run here.
using System;

namespace Rhino
{
    /// <summary>The host application.</summary>
    public static class RhinoApp
    {
        /// <summary>Writes a line to the command history, which here is the console.</summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs <paramref name="method"/> at once on the calling thread (there is no separate UI thread here).</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }

    /// <summary>A model document. No document is open here, so <see cref="ActiveDoc"/> is null.</summary>
    public class RhinoDoc
    {
        private RhinoDoc() { }

        public static RhinoDoc ActiveDoc => null;

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    }

    public enum UnitSystem
    {
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Inches = 8,
        Feet = 9,
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
    }
}

namespace Rhino.Input
{
    using Rhino.Commands;

    /// <summary>Command-line prompts.</summary>
    public static class RhinoGet
    {
        /// <summary>There is no command line to type into here, so every prompt is cancelled and the number is left as it was.</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) => Result.Cancel;
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window; null here, where no Eto platform runs (a dialog shown with it has no owner).</summary>
        public static Eto.Forms.Window MainWindow => null;
    }
}

namespace Rhino.DocObjects
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of its types.</summary>
    public class ObjectAttributes
    {
    }
}

namespace Rhino.Render.ChangeQueue
{
    /// <summary>Placeholder: the plug-in imports this namespace but uses none of its types.</summary>
    public abstract class ChangeQueue
    {
    }
}
