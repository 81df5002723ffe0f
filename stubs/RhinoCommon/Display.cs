// Stand-in for RhinoCommon (Rhino's SDK), written for this project's build and tests: only the members the plug-in uses.
// Viewport drawing: there is no viewport here, so every Draw* call is recorded (name and arguments) for tests to read.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>One recorded draw call: the method name and the arguments it was given.</summary>
    public sealed class DrawCall
    {
        public DrawCall(string name, params object[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }
        public object[] Arguments { get; }

        public override string ToString() => Name + "(" + string.Join(", ", Arguments.Select(a => a?.ToString() ?? "null")) + ")";
    }

    /// <summary>Draws into a viewport; here each call is appended to <see cref="Calls"/>.</summary>
    public class DisplayPipeline
    {
        /// <summary>Everything drawn through this pipeline, in order.</summary>
        public List<DrawCall> Calls { get; } = new List<DrawCall>();

        private void Record(string name, params object[] arguments) => Calls.Add(new DrawCall(name, arguments));

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Record(nameof(DrawMeshShaded), mesh, material);

        public void DrawMeshWires(Mesh mesh, System.Drawing.Color color) => Record(nameof(DrawMeshWires), mesh, color);

        public void DrawMeshFalseColors(Mesh mesh) => Record(nameof(DrawMeshFalseColors), mesh);

        public void DrawBox(BoundingBox box, System.Drawing.Color color) => Record(nameof(DrawBox), box, color);

        /// <summary>Records a copy of the points.</summary>
        public void DrawPolyline(IEnumerable<Point3d> polyline, System.Drawing.Color color) =>
            Record(nameof(DrawPolyline), polyline?.ToArray(), color);

        /// <summary>Records a copy of the points.</summary>
        public void DrawPolyline(IEnumerable<Point3d> polyline, System.Drawing.Color color, int thickness) =>
            Record(nameof(DrawPolyline), polyline?.ToArray(), color, thickness);

        public void DrawArrow(Line line, System.Drawing.Color color) => Record(nameof(DrawArrow), line, color);

        public void Draw2dRectangle(System.Drawing.Rectangle rectangle, System.Drawing.Color strokeColor, int thickness, System.Drawing.Color fillColor) =>
            Record(nameof(Draw2dRectangle), rectangle, strokeColor, thickness, fillColor);

        public void Draw2dText(string text, System.Drawing.Color color, Point2d screenCoordinate, bool middleJustified, int height) =>
            Record(nameof(Draw2dText), text, color, screenCoordinate, middleJustified, height);
    }

    /// <summary>A shading material for previews.</summary>
    public class DisplayMaterial
    {
    }

    /// <summary>A view's camera and screen area.</summary>
    public class RhinoViewport
    {
        /// <summary>The screen size in pixels.</summary>
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(800, 600);

        public DisplayModeDescription DisplayMode { get; set; } = new DisplayModeDescription();
    }

    /// <summary>A display mode such as Wireframe or Shaded.</summary>
    public class DisplayModeDescription
    {
        /// <summary>True for shaded modes (the default here), false for wireframe.</summary>
        public bool ShadedPipelineRequired { get; set; } = true;
    }
}
