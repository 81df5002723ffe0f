/*
 * A Grasshopper parameter for scalar VolumeGoo values that can draw them in the Rhino viewport.
 * Its icon is the generated "SV" tile when no drawn image is found.
 */
using System;

using Grasshopper.Kernel;

namespace Obsaria
{
	public class VolumeParam : ObsariaPreviewParam<VolumeGoo>
	{
		public VolumeParam() : base(new GH_InstanceDescription("Scalar Volume", "ScalarVolume", "A parameter for Scalar Volume objects.", "Obsaria", "6. Types"))
		{
		}

		public override Guid ComponentGuid => new Guid("236B6EA7-D0CF-48FD-BE61-5184F09CF213");

		protected override System.Drawing.Bitmap FallbackIcon
			=> Utilities.GenerateIconFromText("SV", ComponentType.ScalarVolume);
	}
}
