using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Obsaria
{
    // Shared handling for the "Fillet Radius" input. The input accepts a Field, a number,
    // or nothing. Empty or 0 means no fillet.
    internal static class FilletRadiusInput
    {
        public const string Name = "Fillet Radius";
        public const string NickName = "FR";

        public const string Description = "Optional fillet radius where the members meet, a number or a Field to vary it in space. Members that meet at a right angle get a round fillet of this radius, as on Union. Empty or 0 = hard union.";
        public const string FillBoxesDescription = "Optional fillet radius, a number or a Field to vary it in space. It rounds the joints where the members of neighbouring boxes meet, and the joints between separate lattices. A member that neighbouring boxes share, such as a strut on a shared face, thickens with the radius. Empty or 0 = hard union.";

        // The input's value as a Field, or null when it is empty or not a positive number.
        // A scalar becomes a constant field.
        public static Field Read(IGH_DataAccess DA, int index)
        {
            IGH_Goo value = null;
            // Unset or null input means no fillet, so callers must handle a null result.
            if (!DA.GetData(index, ref value) || value == null) return null;

            // A wired Field passes through unchanged, with no sign check on its values.
            if (value is FieldGoo fg) return fg.Value;

            // Numbers and text convert here; zero or negative becomes null, e.g. 2.5 gives a
            // constant 2.5 and -1 gives no fillet.
            if (GH_Convert.ToDouble(value, out double r, GH_Conversion.Both))
                return r > 0.0 ? Field.Constant((float)r) : null;

            return null;
        }
    }
}
