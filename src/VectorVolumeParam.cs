/*
 * A Grasshopper parameter for VectorVolumeGoo values. It derives from ObsariaParam and not from
 * the preview base, so it draws nothing in the viewport. Its fallback icon is the "VV" tile.
 */
using System;

using Grasshopper.Kernel;

namespace Obsaria
{
	public class VectorVolumeParam : ObsariaParam<VectorVolumeGoo>
	{
		public VectorVolumeParam() : base(new GH_InstanceDescription("Vector Volume", "VectorVolume", "A parameter for VectorVolume objects.", "Obsaria", "6. Types"))
		{
		}

		public override Guid ComponentGuid => new Guid("3F9C1B77-2E44-4A88-9D1E-6B0A2C7F5E10");

		protected override System.Drawing.Bitmap FallbackIcon
			=> Utilities.GenerateIconFromText("VV", ComponentType.VectorVolume);
	}
}
