using System;

namespace Obsaria.Licensing
{
    /// <summary>
    /// How the most recent attempt to reach the licence service ended.
    /// </summary>
    public sealed class LicenseOperationOutcome
    {
        /// <summary>
        /// True when the attempt succeeded.
        /// </summary>
        public bool Succeeded { get; internal set; }

        /// <summary>
        /// The state after the attempt.
        /// </summary>
        public LicenseState State { get; internal set; }

        /// <summary>
        /// The status message explaining the state.
        /// </summary>
        public string Message { get; internal set; }

        /// <summary>
        /// True when the attempt succeeded but warns of trouble to come:
        /// Succeeded is still true, so Message must remain readable.
        /// </summary>
        public bool CarriesWarning { get; internal set; }

        /// <summary>
        /// True when the message says more than the heading above it. A usable
        /// success with nothing to warn of adds nothing; otherwise the message adds
        /// to the heading when it is present and differs from it.
        /// </summary>
        public bool AddsTo(string heading, bool usable)
        {
            // A clean, usable success says nothing extra, even when its message is different from
            // the heading.
            if (Succeeded && usable && !CarriesWarning)
                return false;
            // The comparison is ordinal, so a message that differs from the heading only in case
            // still counts as adding to it.
            return !string.IsNullOrEmpty(Message) && !string.Equals(Message, heading, StringComparison.Ordinal);
        }
    }
}
