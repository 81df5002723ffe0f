namespace Obsaria.Licensing
{
    /// <summary>
    /// How one call to the licence service ended. Every <see cref="KeygenClient"/> call returns one,
    /// never throws: a call that got no answer has <see cref="Reached"/> false.
    /// </summary>
    internal class KeygenResult
    {
        /// <summary>True when the service did what was asked.</summary>
        public bool Succeeded { get; internal set; }

        /// <summary>
        /// True when any HTTP answer arrived; false when the name could not be resolved, the
        /// connection or TLS failed, or the call timed out.
        /// </summary>
        public bool Reached { get; internal set; }

        /// <summary>The HTTP status of the answer; 0 when the service was not reached.</summary>
        public int StatusCode { get; internal set; }

        /// <summary>
        /// The service's code: the validation code, the first error's code, or
        /// <c>BAD_RESPONSE</c> when the answer was not a licence-service document.
        /// </summary>
        public string Code { get; internal set; }

        /// <summary>Human text about the answer, appended to the messages a customer sees.</summary>
        public string Detail { get; internal set; }
    }
}
