// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// Viewport preview: the interfaces previewable objects and goo implement, and the argument
// objects that hand them the Rhino stand-in's display pipeline.
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportMeshes(IGH_PreviewArgs args);
        void DrawViewportWires(IGH_PreviewArgs args);
    }

    public interface IGH_PreviewData
    {
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_PreviewArgs
    {
        GH_Document Document { get; }
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        int DefaultCurveThickness { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        DisplayMaterial ShadeMaterial { get; }
        DisplayMaterial ShadeMaterial_Selected { get; }
    }

    /// <summary>The preview arguments a host passes to each previewable object.</summary>
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(GH_Document document, DisplayPipeline display, RhinoViewport viewport, int thickness,
            Color wireColour, Color wireColourSelected, DisplayMaterial shadeMaterial, DisplayMaterial shadeMaterialSelected)
        {
            Document = document;
            Display = display;
            Viewport = viewport;
            DefaultCurveThickness = thickness;
            WireColour = wireColour;
            WireColour_Selected = wireColourSelected;
            ShadeMaterial = shadeMaterial;
            ShadeMaterial_Selected = shadeMaterialSelected;
        }

        public GH_Document Document { get; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public int DefaultCurveThickness { get; }
        public Color WireColour { get; }
        public Color WireColour_Selected { get; }
        public DisplayMaterial ShadeMaterial { get; }
        public DisplayMaterial ShadeMaterial_Selected { get; }
    }

    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material)
        {
            Viewport = viewport;
            Pipeline = pipeline;
            Material = material;
        }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
    }

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness)
        {
            Viewport = viewport;
            Pipeline = pipeline;
            Color = color;
            Thickness = thickness;
        }

        public RhinoViewport Viewport { get; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }
}
