namespace Obsaria.Licensing
{
    /// <summary>
    /// A computer's registration on a licence, as activated or found by the service.
    /// </summary>
    internal sealed class KeygenMachine : KeygenResult
    {
        /// <summary>The id of the registration; null when the call did not succeed.</summary>
        public string MachineId { get; internal set; }

        /// <summary>True when the service refused the activation because no seat is free.</summary>
        public bool NoSeatAvailable { get; internal set; }
    }
}
