/*
 * A canvas object with no inputs or outputs whose drawing is left to ObsariaLogoAttributes; it is
 * hidden from the toolbar and carries only a Width, stored in saved documents under LogoWidth.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace Obsaria
{
    /// <summary>
    /// A decorative component that displays the Morphé logo on the canvas.
    /// It has no inputs or outputs — it exists purely for the user's benefit.
    /// </summary>
    public class ObsariaLogo : GH_DocumentObject
    {
        internal const string ArtworkName = "Obsaria-Logo";
        internal const float DefaultWidth = 260f;
        internal const float MinWidth = 40f;

        public float Width { get; set; } = DefaultWidth;

        public ObsariaLogo() : base(
            "Morphé Logo", "Logo",
            "Shows the Morphé logo on the canvas. It has no inputs or outputs.",
            "Obsaria", "6. Types")
        { }

        public override Guid ComponentGuid =>
            new Guid("72A3DDBA-8F06-4D06-B050-F6C8750C15A9");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override void CreateAttributes() =>
            m_attributes = new ObsariaLogoAttributes(this);

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetSingle("LogoWidth", Width);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            float w = DefaultWidth;
            // A stored width below MinWidth is raised to it, so 25 loads as 40; without the key
            // Width keeps its current value. The setter itself applies no minimum.
            if (reader.TryGetSingle("LogoWidth", ref w))
                Width = Math.Max(MinWidth, w);
            return base.Read(reader);
        }
    }
}
