/*
 * Defines the viewer's display modes, start outcomes, drag modes and projections as unsigned
 * 32-bit enums with explicit values.
 */
using System.Windows.Forms;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Obsaria.Geometry;
using SD = System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Rhino;

namespace Obsaria
{
    /// <summary>
    /// Explicit values keep each member's number stable, so it can be passed or stored as a plain
    /// integer.
    /// </summary>
    public enum ObsariaViewerGpuMode : uint
    {
        ThreeD_Shaded = 0,
        Normals       = 1,
        Overhang      = 2,
        Thickness     = 3,
    }

    /// <summary>
    /// A default-initialised value reads as Opening, the zero member.
    /// </summary>
    public enum ObsariaViewerGpuStart : uint
    {
        Opening  = 0,
        Gpu      = 1,
        Software = 2,
        Failed   = 3,
    }

    /// <summary>
    /// Hover is zero, so a default-initialised value means no drag is in progress.
    /// </summary>
    public enum ObsariaViewerGpuDragMode : uint
    {
        Hover  = 0,
        Pan    = 1,
        Rotate = 2,
    }

    public enum ObsariaViewerGpuProjection : uint
    {
        Orthographic = 0,
        Perspective  = 1,
    }
}
