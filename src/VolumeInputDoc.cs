namespace Obsaria
{
    /// <summary>
    /// Wording shared by the same-named input of more than one volume component, kept in one
    /// place so those components cannot quietly drift apart on the ribbon.
    /// </summary>
    internal static class VolumeInputDoc
    {
        /// <summary>
        /// Users see this wording on every volume component that has this input, so an edit here
        /// changes all of them together.
        /// </summary>
        public const string Mask =
            "Optional volume mask: where (and how strongly) the filter applies. " +
            "Build it from a region or falloff field with 'From Field'. " +
            "Unconnected = the filter applies everywhere.";

        public const string MaskRange =
            "Mask values mapped to 0..1 strength: at Min the filter is off, " +
            "at Max it applies fully, blended in between.";

        public const string Invert =
            "Invert the mask, so the filter applies where it otherwise would not.";

        /// <summary>
        /// The default of 3 stated here needs to match the default the components actually use.
        /// </summary>
        public const string Bandwidth =
            "Narrow-band half-width in voxels: how thick a shell of distance values wraps " +
            "the surface. Raise it for large offsets, dilation, or heavy smoothing, " +
            "which need band to grow into. Default 3.";
    }
}
