using System.Drawing;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
	// Base for every Morphé type parameter. The icon comes from ObsariaIcons so that all
	// parameter tiles share one rule: an artist-drawn image when one exists, an as-drawn
	// description otherwise.
	public abstract class ObsariaParam<TGoo> : GH_Param<TGoo> where TGoo : class, IGH_Goo
	{
		// Computed on demand in Icon; do not capture the icon in a static field.
		protected abstract Bitmap FallbackIcon { get; }

		/// <summary>
		/// The description sets the name, nickname, text, category and subcategory.
		/// </summary>
		protected ObsariaParam(GH_InstanceDescription tag) : base(tag) { }

		/// <summary>
		/// The icon from ObsariaIcons wins; FallbackIcon is built only when it gives null.
		/// </summary>
		protected override Bitmap Icon => ObsariaIcons.ForType(this) ?? FallbackIcon;
	}

	// Persistent variant for the handful of types whose parameter is a GH_PersistentParam
	// (the ones that let you set a constant with no input wired).
	public abstract class ObsariaPersistentParam<TGoo> : GH_PersistentParam<TGoo> where TGoo : class, IGH_Goo
	{
		// See ObsariaParam.FallbackIcon — do not capture an icon in a static field here.
		protected abstract Bitmap FallbackIcon { get; }

		/// <summary>
		/// The description sets the name, nickname, text, category and subcategory.
		/// </summary>
		protected ObsariaPersistentParam(GH_InstanceDescription tag) : base(tag) { }

		/// <summary>
		/// Same icon rule as ObsariaParam, so persistent and plain parameters look alike.
		/// </summary>
		protected override Bitmap Icon => ObsariaIcons.ForType(this) ?? FallbackIcon;
	}

	// Drawable in the Rhino viewport through IGH_PreviewObject.
	//
	// All of the geometry work (clipping-box aggregation, mesh and wire drawing) lives in
	// Grasshopper's GH_Param<> base as the Preview_* helpers, which the members below call.
	public abstract class ObsariaPreviewParam<TGoo> : ObsariaParam<TGoo>, IGH_PreviewObject where TGoo : class, IGH_Goo
	{
		protected ObsariaPreviewParam(GH_InstanceDescription tag) : base(tag) { }

		/// <summary>
		/// Preview on or off per instance; by default it is false, so the preview is shown.
		/// </summary>
		public bool Hidden
		{
			get;
			set;
		}

		public bool IsPreviewCapable => true;

		/// <summary>
		/// Worked out again on every request from the current data.
		/// </summary>
		public Rhino.Geometry.BoundingBox ClippingBox => Preview_ComputeClippingBox();

		public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);

		public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
	}
}
