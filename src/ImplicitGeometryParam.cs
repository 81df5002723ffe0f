/*
 * A Grasshopper parameter for ImplicitGeometryGoo values that can draw them in the Rhino viewport.
 * Its icon is the generated "I3D" tile when no drawn image is found.
 */
using System;

using Grasshopper.Kernel;

namespace Obsaria
{
	public class ImplicitGeometryParam : ObsariaPreviewParam<ImplicitGeometryGoo>
	{
		public override Guid ComponentGuid => new Guid("B9817E97-7689-4881-8587-D7B1C8C4E8BF");

		public ImplicitGeometryParam() : base(new GH_InstanceDescription("Implicit", "Implicit", "A parameter for Implicit objects.", "Obsaria", "6. Types"))
		{
		}

		protected override System.Drawing.Bitmap FallbackIcon
			=> Utilities.GenerateIconFromText("I3D", ComponentType.Implicit);
	}
}
