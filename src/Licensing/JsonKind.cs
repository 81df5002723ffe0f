using System;

namespace Obsaria.Licensing
{
    /// <summary>
    /// The kind of a JSON value.
    /// </summary>
    internal enum JsonKind
    {
        /// <summary>
        /// Null comes first, so it is the default value of a JsonKind.
        /// </summary>
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }
}
