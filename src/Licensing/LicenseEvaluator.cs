using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a tampered clock or closed
    /// offline window is reported ahead of a wrong machine or a blocking status.
    /// </summary>
    public static class LicenseEvaluator
    {
        /// <summary>
        /// How far the system clock may appear to move backwards before the licence is
        /// treated as tampered with.
        /// </summary>
        internal static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(24);

        public static LicenseEvaluation Evaluate(
            LicenseCertificate certificate,
            string fingerprint,
            DateTime nowUtc,
            DateTime? latestClockReadingUtc)
        {
            if (certificate == null)
                return new LicenseEvaluation(LicenseState.NotActivated, "No licence file is stored on this computer.");

            // Going backwards in time is the simplest way of extending an offline
            // grace period, so watch for it explicitly.
            if (latestClockReadingUtc.HasValue &&
                nowUtc < latestClockReadingUtc.Value - ClockRollbackTolerance)
            {
                return new LicenseEvaluation(
                    LicenseState.OfflineGraceExpired,
                    "The system clock has moved backwards by more than a day since Obsaria last ran. Connect to the internet to re-check the licence.");
            }

            // This check comes before the issue-date, machine and status checks, so an expired
            // offline period hides every other fault.
            if (OfflineWindowClosed(certificate, nowUtc))
            {
                DateTime? closed = OfflineWindowEnd(certificate);
                return new LicenseEvaluation(
                    LicenseState.OfflineGraceExpired,
                    closed.HasValue
                        ? "The offline period ran out on " + FormatDate(closed.Value) + "."
                        : "The licence file does not record when it was issued. Connect to the internet to re-check the licence.");
            }

            DateTime? issued = certificate.IssuedUtc;
            // The same one-day tolerance applies forwards, so an issue date slightly ahead of this
            // computer's clock is still accepted.
            if (issued.HasValue && issued.Value > nowUtc + ClockRollbackTolerance)
                return new LicenseEvaluation(LicenseState.Invalid, "The licence file is dated in the future. Check this computer's clock.");

            // Taken before the fingerprint comparison: a licence that names no
            // computer cannot be used at all, however the licence reads.
            if (certificate.MachineFingerprints.Count == 0)
            {
                return new LicenseEvaluation(
                    LicenseState.Invalid,
                    "The licence file does not record which computer it was issued for. Re-activate this installation to obtain a complete licence file.");
            }

            if (!IsIssuedFor(certificate, fingerprint))
                return new LicenseEvaluation(LicenseState.Invalid, "This licence file was issued for a different computer.");

            string status = certificate.LicenseStatus;
            if (string.IsNullOrEmpty(status))
                return new LicenseEvaluation(LicenseState.Invalid, "The licence file does not say what state the licence is in.");
            // Unknown statuses are rejected before BlockingStatus, because that method lets any
            // status it does not list through.
            if (!IsKnownStatus(status))
                return new LicenseEvaluation(LicenseState.Invalid, "Unrecognised licence status '" + status + "'.");

            // The status can block use even while the signed dates are still good, so it is
            // checked before the expiry date.
            LicenseEvaluation blocking = BlockingStatus(status);
            if (blocking != null)
                return blocking;

            DateTime? expiry = certificate.LicenseExpiryUtc;
            // The licence stays usable for the whole of its expiry instant and only fails once
            // that moment has passed.
            if (expiry.HasValue && nowUtc > expiry.Value)
                return new LicenseEvaluation(LicenseState.Expired, "The licence reached its end date on " + FormatDate(expiry.Value) + ".");

            // A trial licence that has passed its end date has already been reported as Expired,
            // so it never reaches this line.
            if (certificate.IsTrial)
                return new LicenseEvaluation(LicenseState.Trial, "Trial licence, valid until " + (expiry.HasValue ? FormatDate(expiry.Value) : "further notice") + ".");

            return new LicenseEvaluation(LicenseState.Active, "Subscription active.");
        }

        /// <summary>
        /// Licence statuses that prevent use regardless of the dates signed inside
        /// the certificate. Returns null when the status permits use.
        /// </summary>
        internal static LicenseEvaluation BlockingStatus(string status)
        {
            // Matching ignores case, the same as IsKnownStatus, so a status like "Suspended"
            // blocks use too.
            switch ((status ?? string.Empty).ToUpperInvariant())
            {
                case "EXPIRED":
                    return new LicenseEvaluation(LicenseState.Expired, "The licence has reached its end date.");
                case "SUSPENDED":
                    return new LicenseEvaluation(LicenseState.Suspended, "The licence has been suspended.");
                case "BANNED":
                    // Banned licences are blocked alike with suspended ones.
                    return new LicenseEvaluation(LicenseState.Suspended, "The licence has been banned.");
            }
            // ACTIVE, INACTIVE and EXPIRING all come out here and permit use.
            return null;
        }

        /// <summary>
        /// The moment after which an uncheckable licence may no longer be used:
        /// 14 days after the licence was issued, or the signed expiry if that comes
        /// first. Null when the certificate does not record an issue date.
        /// </summary>
        internal static DateTime? OfflineWindowEnd(LicenseCertificate certificate)
        {
            if (certificate == null || !certificate.IssuedUtc.HasValue)
                return null;
            // 1209600 seconds is 14 days, so a licence issued 1 Mar 00:00 UTC has an offline
            // window that ends 15 Mar 00:00 UTC unless the signed expiry comes sooner.
            DateTime start = certificate.IssuedUtc.Value.AddSeconds(1209600);
            DateTime? expiry = certificate.ExpiryUtc;
            // ExpiryUtc is the signed certificate expiry, which is a different property from
            // LicenseExpiryUtc used for the end-date check in Evaluate.
            return expiry.HasValue && expiry.Value < start ? expiry.Value : start;
        }

        internal static bool OfflineWindowClosed(LicenseCertificate certificate, DateTime nowUtc)
        {
            if (certificate == null)
                return false;
            DateTime? end = OfflineWindowEnd(certificate);
            // A certificate with no issue date counts as closed, so it can only be used after an
            // online re-check.
            return !end.HasValue || nowUtc >= end.Value;
        }

        /// <summary>
        /// Fingerprints are compared without regard to case.
        /// </summary>
        internal static bool IsIssuedFor(LicenseCertificate certificate, string fingerprint)
        {
            if (certificate == null || string.IsNullOrEmpty(fingerprint))
                return false;

            IList<string> fingerprints = certificate.MachineFingerprints;
            if (fingerprints == null)
                return false;

            // A single matching entry is enough. Null or empty entries in the list can never
            // match, because an empty fingerprint has already been rejected.
            for (int i = 0; i < fingerprints.Count; i++)
                if (string.Equals(fingerprints[i], fingerprint, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        internal static string FormatDate(DateTime utc)
        {
            // Invariant culture keeps dates such as "5 Mar 2025" the same whatever the user's
            // locale is.
            return utc.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Time remaining before a check-in becomes mandatory, or zero when one is
        /// already overdue or the certificate records no issue date. Null when there
        /// is no certificate.
        /// </summary>
        public static TimeSpan? TimeUntilCheckInRequired(LicenseCertificate certificate, DateTime nowUtc)
        {
            if (certificate == null)
                return null;
            DateTime? end = OfflineWindowEnd(certificate);
            if (!end.HasValue)
                return TimeSpan.Zero;
            TimeSpan remaining = end.Value - nowUtc;
            // The result is clamped at zero so an overdue check-in never shows as negative time.
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }

        /// <summary>
        /// The recognised licence statuses, whatever the spelling. Comparison is
        /// exact rather than by prefix.
        /// </summary>
        public static bool IsKnownStatus(string status)
        {
            string upper = (status ?? string.Empty).ToUpperInvariant();
            switch (upper)
            {
                case "ACTIVE":
                case "INACTIVE":
                case "EXPIRING":
                case "EXPIRED":
                case "SUSPENDED":
                case "BANNED":
                    return true;
                default:
                    return false;
            }
        }
    }
}
