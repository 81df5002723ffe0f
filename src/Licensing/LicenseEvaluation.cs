namespace Obsaria.Licensing
{
    /// <summary>
    /// An evaluated licence state and the reason for it.
    /// </summary>
    public sealed class LicenseEvaluation
    {
        /// <summary>
        /// Immutable once built; reason may be null.
        /// </summary>
        public LicenseEvaluation(LicenseState state, string reason)
        {
            State = state;
            Reason = reason;
        }

        public LicenseState State { get; private set; }

        public string Reason { get; private set; }
    }
}
