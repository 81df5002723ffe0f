// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The application-wide instances (servers, editor, canvas) and settings.
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

        public static event CanvasCreatedEventHandler CanvasCreated;

        public static GH_DocumentServer DocumentServer { get; } = new GH_DocumentServer();

        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();

        public static GH_Canvas ActiveCanvas { get; internal set; }

        public static GH_DocumentEditor DocumentEditor { get; internal set; }

        internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }

    public static class CentralSettings
    {
        public static bool PreviewMeshEdges { get; set; } = true;
    }
}
