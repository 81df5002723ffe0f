namespace Obsaria.Licensing
{
    /// <summary>
    /// State of the Morphé licence.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Unknown comes first, so it is the default value of a LicenseState.
        /// </summary>
        Unknown,
        NotActivated,
        Active,
        Trial,
        Expired,
        Suspended,
        Invalid,
        OfflineGraceExpired,
        NoSeatAvailable
    }
}
