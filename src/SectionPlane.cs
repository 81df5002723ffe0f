/*
 * Names three coordinate planes, with XY first so it is the default zero value.
 */
using System.Windows.Forms;
using Eto.Drawing;
using Eto.Forms;
using Obsaria.Geometry;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    public enum SectionPlane
    {
        XY,
        XZ,
        YZ
    }
}
