namespace Obsaria
{
    /// <summary>
    /// The tab and panel names of Morphé components, kept in one place so that every
    /// component names the same strings.
    /// </summary>
    public static class ObsariaPanels
    {
        /// <summary>
        /// Must equal the category name given to AddCategoryIcon, or the Morphé tab gets no icon.
        /// </summary>
        public const string Category = "Obsaria";
        /// <summary>
        /// The numeric prefixes sort the panels in this order on the tab.
        /// </summary>
        public const string Field = "1. Field";
        public const string Implicit = "2. Implicit";
        public const string ScalarVolume = "3. Scalar Volume";
        public const string VectorVolume = "4. Vector Volume";
        public const string Remesh = "5. Remesh";
        public const string Types = "6. Types";
    }
}
