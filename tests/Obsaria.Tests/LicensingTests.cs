/*
 * Exercises the licence manager, certificate verifier, cache file and JSON reader directly. Each
 * instance owns a RefusingLicenceServer and a fresh temporary folder, and Dispose releases both.
 * xUnit builds a new instance per test, so no two tests share a cache file. The Manager helper
 * points the client at the local server through an environment variable and builds a
 * LicenseManager with this class's fingerprint, clock and cache path; tests that need a stored
 * state call Save before it. Certificate builds signed machine files with a test key, which
 * TestPublicKey hands to the manager in public form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Obsaria.Licensing;
using Obsaria.Stubs.LicenceServer;
using Xunit;

namespace Obsaria.Tests
{
    /// <summary>
    /// The licence through its own code: the real client against the refusing stand-in server, then
    /// the rules with a key, clock and cache path of the test's own. Nothing here touches
    /// <see cref="LicenseManager.Current"/>.
    /// </summary>
    public sealed class LicensingTests : IDisposable
    {
        /// <summary>
        /// The fingerprint the manager reports for this computer, also written into certificates
        /// unless a test names another.
        /// </summary>
        const string Fingerprint = "test-fingerprint";
        /// <summary>
        /// The issue time written into every certificate; the clock and the expected parsed values
        /// are derived from it.
        /// </summary>
        static readonly DateTime Issued = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Both keys are generated once per class load; OtherKey only signs certificates that must
        /// fail against TestKey.
        /// </summary>
        static readonly RSA TestKey = NewKey();
        static readonly RSA OtherKey = NewKey();

        readonly RefusingLicenceServer _server = new RefusingLicenceServer();
        /// <summary>
        /// A unique folder per instance, so tests never read each other's cache.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "obsaria-licence-" + Guid.NewGuid().ToString("N"));

        string CachePath => Path.Combine(_folder, "license.dat");

        public void Dispose()
        {
            _server.Dispose();
            // The folder exists only after something was saved or written, so its absence is
            // normal here.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Theory]
        [InlineData(Refusal.NotFound, LicenseState.Invalid, "That licence key was not recognised. Check it was copied in full.")]
        [InlineData(Refusal.Suspended, LicenseState.Suspended, "That licence is suspended.")]
        [InlineData(Refusal.Banned, LicenseState.Suspended, "That licence has been withdrawn.")]
        [InlineData(Refusal.Expired, LicenseState.Expired, "That licence has reached its end date.")]
        [InlineData(Refusal.NoMachines, LicenseState.NoSeatAvailable, "No seat is free on this Morphé licence")]
        [InlineData(Refusal.TooManyMachines, LicenseState.NotActivated, "This licence has 4 computers registered but pays for 3 seats")]
        [InlineData(Refusal.Busy, LicenseState.NotActivated, "The licensing server is busy or unavailable")]
        [InlineData(Refusal.Html, LicenseState.NotActivated, "Something on this network answered in place of the licensing server")]
        [InlineData(null, LicenseState.NotActivated, "Could not reach the licensing server.")]
        public void Activate_is_refused_and_the_computer_stays_not_activated(Refusal? answer, LicenseState outcomeState, string message)
        {
            // With no answer given the server is shut down first, so the request cannot connect at
            // all.
            if (answer == null) _server.Dispose();
            else _server.Answer = answer.Value;
            LicenseManager manager = Manager(KeygenConfig.CreatePublicKey);

            LicenseOperationOutcome outcome = manager.Activate(" KEY-1234\n");

            Assert.False(outcome.Succeeded);
            Assert.Equal(outcomeState, outcome.State);
            // StartsWith is used because a message may go on with further detail.
            Assert.StartsWith(message, outcome.Message);
            // The dialog shows the message under its heading.
            Assert.True(outcome.AddsTo(manager.BlockedMessage, manager.IsUsable));
            // Whatever state the outcome reports, a refused activation leaves the manager
            // NotActivated and writes no license.dat.
            Assert.Equal(LicenseState.NotActivated, manager.State);
            Assert.False(manager.IsUsable);
            // Only TooManyMachines sets the seat-cap flag.
            Assert.Equal(answer == Refusal.TooManyMachines, manager.SeatCapExceeded);
            Assert.False(File.Exists(CachePath));
        }

        [Theory]
        [InlineData(Refusal.NotFound, LicenseState.Invalid)]
        [InlineData(Refusal.Suspended, LicenseState.Suspended)]
        [InlineData(Refusal.Banned, LicenseState.Suspended)]
        [InlineData(Refusal.Expired, LicenseState.Expired)]
        [InlineData(Refusal.TooManyMachines, LicenseState.NoSeatAvailable)]
        [InlineData(Refusal.NoMachines, LicenseState.NoSeatAvailable)]
        public void Recheck_of_a_stored_key_ends_blocked_and_stays_so(Refusal answer, LicenseState expected)
        {
            // A stored key with no certificate loads as Invalid before any recheck.
            Save(new LicenseCache { LicenseKey = "KEY-1234" });
            _server.Answer = answer;
            LicenseManager manager = Manager(KeygenConfig.CreatePublicKey);
            Assert.Equal(LicenseState.Invalid, manager.State);

            // Unlike Activate, a refused recheck moves the manager into the refusal's state;
            // TooManyMachines maps to NoSeatAvailable here but to NotActivated on activation.
            LicenseOperationOutcome outcome = manager.Recheck();

            Assert.False(outcome.Succeeded);
            Assert.Equal(expected, manager.State);
            Assert.Equal(manager.BlockedMessage, outcome.Message);
            Assert.Equal(answer == Refusal.TooManyMachines, manager.SeatCapExceeded);
            if (manager.SeatCapExceeded) Assert.StartsWith("This licence has 4 computers registered but pays for 3 seats", outcome.Message);
            // The refusal is kept in license.dat, so a restart starts blocked the same way.
            Assert.Equal(expected, Manager(KeygenConfig.CreatePublicKey).State);
        }

        [Fact]
        public void The_shipped_build_verifies_no_certificate()
        {
            // A well-formed certificate signed with TestKey, loaded with the build's own key
            // factory.
            Save(new LicenseCache { LicenseKey = "KEY-1234", CertificateText = Certificate(TestKey) });

            LicenseManager manager = Manager(KeygenConfig.CreatePublicKey);

            Assert.Equal(LicenseState.Invalid, manager.State);
            Assert.False(manager.IsUsable);
            // StateReason explains why the certificate was not accepted.
            Assert.Contains("public key is not part of this source", manager.StateReason);
        }

        [Theory]
        [InlineData("ACTIVE", false, 1.0, 0.0, Fingerprint, LicenseState.Active)]
        [InlineData("ACTIVE", true, 1.0, 0.0, Fingerprint, LicenseState.Trial)]
        [InlineData("ACTIVE", false, 13.9, 0.0, Fingerprint, LicenseState.Active)]
        [InlineData("ACTIVE", false, 14.0, 0.0, Fingerprint, LicenseState.OfflineGraceExpired)]
        [InlineData("ACTIVE", false, 1.0, 0.9, Fingerprint, LicenseState.Active)]
        [InlineData("ACTIVE", false, 1.0, 1.1, Fingerprint, LicenseState.OfflineGraceExpired)]
        [InlineData("ACTIVE", false, 1.0, 0.0, "another-computer", LicenseState.Invalid)]
        [InlineData("SUSPENDED", false, 1.0, 0.0, Fingerprint, LicenseState.Suspended)]
        [InlineData("EXPIRED", false, 1.0, 0.0, Fingerprint, LicenseState.Expired)]
        [InlineData("UNHEARD_OF", false, 1.0, 0.0, Fingerprint, LicenseState.Invalid)]
        public void Stored_certificate_is_judged_by_window_clock_machine_and_status(
            string status, bool trial, double daysSinceIssue, double clockRolledBackDays, string issuedFor, LicenseState expected)
        {
            // now is the manager's clock, and the stored last clock reading is set
            // clockRolledBackDays after it, so a positive value looks like the clock went back.
            // The rows show the offline window closes at 14 days after issue (13.9 passes, 14.0
            // does not). They also show a rollback of 0.9 days is tolerated but 1.1 is not.
            DateTime now = Issued.AddDays(daysSinceIssue);
            Save(new LicenseCache
            {
                LicenseKey = "KEY-1234",
                CertificateText = Certificate(TestKey, status, trial, issuedFor),
                LatestClockReadingUtc = now.AddDays(clockRolledBackDays)
            });

            LicenseManager manager = Manager(TestPublicKey, now);

            Assert.Equal(expected, manager.State);
            // Only Active and Trial leave the manager usable.
            Assert.Equal(expected == LicenseState.Active || expected == LicenseState.Trial, manager.IsUsable);
        }

        [Theory]
        [InlineData("good", null)]
        [InlineData("tampered", "signature does not match")]
        [InlineData("other key", "signature does not match")]
        [InlineData("pss", "PSS-signed")]
        [InlineData("unwrapped", "missing its BEGIN/END MACHINE FILE markers")]
        public void Certificate_verifies_only_unaltered_and_signed_with_the_key(string variant, string error)
        {
            // One certificate per variant: signed by another key, payload altered after signing, a
            // PSS label in alg, or the opening marker removed.
            string text = Certificate(variant == "other key" ? OtherKey : TestKey, tamper: variant == "tampered",
                alg: variant == "pss" ? "base64+rsa-pss-sha256" : "base64+rsa-sha256");
            if (variant == "unwrapped") text = text.Replace("-----BEGIN MACHINE FILE-----", "");

            // Verifies against TestKey; on failure the certificate is null and why names the
            // cause.
            bool verified = LicenseCertificate.TryParseAndVerify(text, TestKey, out LicenseCertificate certificate, out string why);

            Assert.Equal(error == null, verified);
            if (error != null)
            {
                Assert.Null(certificate);
                Assert.Contains(error, why);
                return;
            }

            // These fields come straight from the payload that Certificate writes.
            Assert.Equal("machine-1", certificate.MachineId);
            Assert.Equal(Issued, certificate.IssuedUtc);
            Assert.Equal("ACTIVE", certificate.LicenseStatus);
            Assert.Equal(3, certificate.MaxMachines);
            Assert.Equal(new[] { Fingerprint }, certificate.MachineFingerprints);
        }

        [Fact]
        public void Cache_round_trips_and_a_missing_file_is_no_error()
        {
            // A missing file loads successfully with a null cache: having no licence stored yet is
            // not an error.
            Assert.True(LicenseCache.TryLoad(CachePath, out LicenseCache absent, out string error));
            Assert.Null(absent);

            // This is the first write into a folder that does not exist yet, and Save asserts
            // success, so TrySave creates the folder.
            Save(new LicenseCache
            {
                LicenseKey = "KEY-1234",
                Remembered = true,
                CertificateText = "line one\nline two",
                LatestClockReadingUtc = Issued,
                LastKnownState = LicenseState.Suspended
            });

            Assert.True(LicenseCache.TryLoad(CachePath, out LicenseCache loaded, out error), error);
            Assert.Equal("KEY-1234", loaded.LicenseKey);
            Assert.True(loaded.Remembered);
            Assert.Equal("line one\nline two", loaded.CertificateText);
            Assert.Equal(Issued, loaded.LatestClockReadingUtc);
            // The clock reading must come back marked UTC, not merely equal in value.
            Assert.Equal(DateTimeKind.Utc, loaded.LatestClockReadingUtc.Value.Kind);
            Assert.Equal(LicenseState.Suspended, loaded.LastKnownState);
        }

        [Theory]
        [InlineData("something else\nAAAA", "unrecognised header")]
        [InlineData("OBSARIA-LICENSE-1 plain", "truncated")]
        [InlineData("OBSARIA-LICENSE-1 plain\n%%%%", "")]
        [InlineData("OBSARIA-LICENSE-1 dpapi\nAAAA", "")]
        public void Cache_reports_an_unreadable_file(string content, string reason)
        {
            // File.WriteAllText needs the folder to exist, and writes the content raw, bypassing
            // TrySave. An empty reason matches any error text, so the last two rows only require
            // that some message is given.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(CachePath, content);

            Assert.False(LicenseCache.TryLoad(CachePath, out LicenseCache cache, out string error));
            Assert.Null(cache);
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Contains(reason, error);
        }

        [Fact]
        public void Json_reads_values_and_missing_members_read_as_null()
        {
            const string text = " {\"a\":[1,-2.5e1,true,null,\"x\\u00e9\\n\\\"\"],\"d\":\"2025-03-01T00:00:00.000Z\",\"o\":{}} ";

            Assert.True(JsonValue.TryParse(text, out JsonValue value, out string error), error);

            JsonValue a = value["a"];
            Assert.Equal(JsonKind.Object, value.Kind);
            Assert.Equal(5, a.Count);
            // −2.5e1 reads as −25.
            Assert.Equal(-25.0, a[1].AsNumber(0.0));
            Assert.True(a[2].AsBool(false));
            Assert.Equal(JsonKind.Null, a[3].Kind);
            Assert.Equal("x\u00e9\n\"", a[4].AsString());
            // The date string parses to a UTC DateTime equal to Issued.
            Assert.Equal(DateTimeKind.Utc, value["d"].AsUtcDateTime().Value.Kind);
            Assert.Equal(Issued, value["d"].AsUtcDateTime());
            // Missing members, other kinds and bad indexes all give Null, whose readers give defaults.
            Assert.Equal(JsonKind.Null, value["missing"]["deeper"][2].Kind);
            Assert.Equal(JsonKind.Null, a[5].Kind);
            Assert.Equal(JsonKind.Null, a[-1].Kind);
            Assert.Equal(JsonKind.Null, a["name"].Kind);
            // Count is 0 both for an empty object and for a string.
            Assert.Equal(0, value["o"].Count);
            Assert.Equal(0, value["d"].Count);
            // Readers applied to the wrong kind return null or the fallback they are given.
            Assert.Null(a[0].AsString());
            Assert.Null(a[0].AsUtcDateTime());
            Assert.Equal(7.0, a.AsNumber(7.0));
            Assert.True(value["missing"].AsBool(true));
            // Even default(JsonValue) must read as Null rather than fail.
            Assert.Equal(JsonKind.Null, default(JsonValue).Kind);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("  ")]
        [InlineData("{")]
        [InlineData("{\"a\":}")]
        [InlineData("{'a':1}")]
        [InlineData("[1,]")]
        [InlineData("\"abc")]
        [InlineData("\"\\q\"")]
        [InlineData("tru")]
        [InlineData("01")]
        [InlineData("-")]
        [InlineData("1.")]
        [InlineData("{} x")]
        public void Json_refuses_bad_text_with_a_reason(string text)
        {
            // Every bad input fails with a non-empty reason and leaves value Null. The inputs
            // range from null and blank text to leading zeros, a bare minus, a missing fraction
            // and trailing content.
            Assert.False(JsonValue.TryParse(text, out JsonValue value, out string error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Equal(JsonKind.Null, value.Kind);
        }

        /// <summary>
        /// A manager with this test's clock and cache path, whose real client talks to the
        /// stand-in server, loaded from the cache as at start-up.
        /// </summary>
        LicenseManager Manager(Func<RSA> publicKey, DateTime? now = null)
        {
            // The server address travels through a process-wide environment variable, set before
            // the client is built.
            Environment.SetEnvironmentVariable(KeygenConfig.ServerVariable, _server.BaseAddress);
            // The clock defaults to one day after issue, the fingerprint is fixed, and the
            // background check is switched off.
            var manager = new LicenseManager(_ => null, new KeygenClient(), () => Fingerprint,
                () => now ?? Issued.AddDays(1), CachePath, publicKey, runsBackgroundCheck: false);
            // Initialize reads license.dat as start-up would, so State reflects any cache saved
            // beforehand.
            manager.Initialize();
            return manager;
        }

        void Save(LicenseCache cache)
        {
            // Fails the test with TrySave's own error text if saving does not succeed.
            Assert.True(cache.TrySave(CachePath, out string error), error);
        }

        static RSA NewKey()
        {
            // Each call makes a fresh 1024-bit key pair.
            return new RSACryptoServiceProvider(1024);
        }

        static RSA TestPublicKey()
        {
            // Copies only the public parameters into a new key, so the manager verifies without
            // the private part; each call returns a new RSA.
            RSA key = RSA.Create();
            key.ImportParameters(TestKey.ExportParameters(false));
            return key;
        }

        /// <summary>
        /// A machine file as the service issues it: payload, base64, signature over
        /// "machine/" + enc, envelope, base64, markers.
        /// </summary>
        static string Certificate(RSA signer, string status = "ACTIVE", bool trial = false, string issuedFor = Fingerprint,
            bool tamper = false, string alg = "base64+rsa-sha256")
        {
            // Status, trial and fingerprint are spliced into the JSON unescaped, so they must hold
            // no quotes or backslashes.
            string payload = "{\"meta\":{\"issued\":\"2025-03-01T00:00:00.000Z\",\"expiry\":\"2025-04-01T00:00:00.000Z\"},"
                + "\"data\":{\"id\":\"machine-1\",\"type\":\"machines\",\"attributes\":{\"fingerprint\":\"" + issuedFor + "\"}},"
                + "\"included\":[{\"type\":\"licenses\",\"id\":\"licence-1\",\"attributes\":{\"status\":\"" + status
                + "\",\"maxMachines\":3,\"metadata\":{\"trial\":" + (trial ? "true" : "false") + "}}}]}";
            string enc = Base64(payload);
            // The signature covers the UTF-8 bytes of "machine/" + enc, using SHA-256 with PKCS#1
            // v1.5 padding, whatever alg the envelope claims.
            string sig = Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes("machine/" + enc),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            // Tampering replaces enc after signing, so the signature no longer matches the payload
            // it travels with.
            if (tamper) enc = Base64(payload.Replace("\"maxMachines\":3", "\"maxMachines\":30"));
            string envelope = "{\"alg\":\"" + alg + "\",\"enc\":\"" + enc + "\",\"sig\":\"" + sig + "\"}";
            // The envelope is base64 with line breaks every 76 characters, placed between the
            // BEGIN and END markers.
            return "-----BEGIN MACHINE FILE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope),
                Base64FormattingOptions.InsertLineBreaks) + "\n-----END MACHINE FILE-----\n";
        }

        static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
