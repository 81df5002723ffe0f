namespace Obsaria.Licensing
{
    /// <summary>
    /// The service's ruling on a licence key. <see cref="KeygenResult.Succeeded"/> is true for every
    /// well-formed ruling, valid or not; <see cref="Valid"/> and <see cref="KeygenResult.Code"/> say
    /// which.
    /// </summary>
    internal sealed class KeygenValidation : KeygenResult
    {
        /// <summary>True when the key is valid, for this computer when a fingerprint was given.</summary>
        public bool Valid { get; internal set; }

        /// <summary>The licence's id; null when the key is not recognised.</summary>
        public string LicenseId { get; internal set; }

        /// <summary>The licence's status word as the service gave it, e.g. ACTIVE or SUSPENDED.</summary>
        public string LicenseStatus { get; internal set; }

        /// <summary>How many computers are registered on the licence; null when not reported.</summary>
        public int? MachinesInUse { get; internal set; }

        /// <summary>How many computers the licence pays for; null when not reported.</summary>
        public int? MaxMachines { get; internal set; }
    }
}
