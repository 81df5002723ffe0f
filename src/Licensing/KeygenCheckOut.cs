namespace Obsaria.Licensing
{
    /// <summary>
    /// A machine file checked out from the service.
    /// </summary>
    internal sealed class KeygenCheckOut : KeygenResult
    {
        /// <summary>
        /// The machine file exactly as issued, from <c>-----BEGIN MACHINE FILE-----</c> to
        /// <c>-----END MACHINE FILE-----</c>; not yet verified.
        /// </summary>
        public string Certificate { get; internal set; }
    }
}
