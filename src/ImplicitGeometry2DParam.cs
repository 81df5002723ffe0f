/*
 * A Grasshopper parameter for ImplicitGeometry2DGoo values that can draw them in the Rhino
 * viewport. Its icon is the generated "I2D" tile when no drawn image is found.
 */
using System;

using Grasshopper.Kernel;

namespace Obsaria
{
	public class ImplicitGeometry2DParam : ObsariaPreviewParam<ImplicitGeometry2DGoo>
	{
		public override Guid ComponentGuid => new Guid("EAE8B56F-E0F4-4C9A-A6EF-C5176D585122");

		public ImplicitGeometry2DParam() : base(new GH_InstanceDescription("Implicit2D", "Implicit2D", "A parameter for Implicit2D objects.", "Obsaria", "6. Types"))
		{
		}

		protected override System.Drawing.Bitmap FallbackIcon
			=> Utilities.GenerateIconFromText("I2D", ComponentType.Implicit_2D);
	}
}
