/*
 * Parses a machine certificate wrapped in BEGIN/END markers, checks its RSA signature and then
 * exposes fields of the signed JSON document. TryParseAndVerify does the work in order:
 * TryStripEnvelope removes the markers and whitespace, the result is base64-decoded into the outer
 * envelope JSON, TryGetPadding picks the padding from alg, the signature is verified over the
 * prefix plus the enc string, and only then is enc decoded into the payload. The constructor is
 * private and called only after a successful verification, so any instance holds a verified
 * payload. The properties read that payload on each access through JsonValue indexers, and License
 * looks up the licence entry among the included items.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Obsaria.Licensing
{
    /// <summary>
    /// A machine's certificate as issued by Keygen.
    ///
    /// <para>The envelope is <c>{"alg":...,"enc":base64(document),"sig":...}</c>, and the signature is
    /// RSA-SHA256 with PKCS#1 v1.5 padding over the prefix <c>machine/</c> followed by the <c>enc</c>
    /// string.</para>
    /// </summary>
    public sealed class LicenseCertificate
    {
        /// <summary>
        /// Only the first BEGIN and the first END found are used; any text outside them is ignored.
        /// </summary>
        private const string BeginMarker = "-----BEGIN MACHINE FILE-----";

        private const string EndMarker = "-----END MACHINE FILE-----";

        /// <summary>Fixed domain-separation prefix the signature covers.</summary>
        private const string SigningPrefix = "machine/";

        /// <summary>
        /// Matched exactly and case-sensitively by the switch in TryGetPadding.
        /// </summary>
        private const string AcceptedAlgorithm = "base64+rsa-sha256";

        /// <summary>The Keygen policy scheme that produces <see cref="AcceptedAlgorithm"/>.</summary>
        private const string KeygenScheme = "RSA_2048_PKCS1_SIGN_V2";

        /// <summary>
        /// The verified payload; every public property is computed from it on each call, and
        /// nothing is cached.
        /// </summary>
        private readonly JsonValue _payload;

        private LicenseCertificate(JsonValue payload)
        {
            _payload = payload;
        }

        // Issued and Expiry describe the certificate itself, not the licence.
        public DateTime? IssuedUtc
        {
            get { return _payload["meta"]["issued"].AsUtcDateTime(); }
        }

        public DateTime? ExpiryUtc
        {
            get { return _payload["meta"]["expiry"].AsUtcDateTime(); }
        }

        public string MachineId
        {
            get { return _payload["data"]["id"].AsString(); }
        }

        private JsonValue License
        {
            get
            {
                // The first item in included whose type is "licenses", compared ignoring case,
                // wins. With no such item, JsonValue.Null is returned and the licence properties
                // below read through it.
                JsonValue included = _payload["included"];
                for (int i = 0; i < included.Count; i++)
                {
                    JsonValue item = included[i];
                    if (string.Equals(item["type"].AsString(), "licenses", StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }

                return JsonValue.Null;
            }
        }

        /// <summary>The licence's raw status word as it came over the wire.</summary>
        public string LicenseStatus
        {
            get { return License["attributes"]["status"].AsString(); }
        }

        public DateTime? LicenseExpiryUtc
        {
            get { return License["attributes"]["expiry"].AsUtcDateTime(); }
        }

        public int MaxMachines
        {
            get
            {
                // The fallback is 0.0. A fraction is truncated by the cast (3.7 gives 3), and zero
                // or a negative count gives 0.
                double max = License["attributes"]["maxMachines"].AsNumber(0.0);
                return max > 0 ? (int)max : 0;
            }
        }

        public bool IsTrial
        {
            get { return License["attributes"]["metadata"]["trial"].AsBool(false); }
        }

        /// <summary>
        /// Every fingerprint the certificate covers - this machine's and those of the machines
        /// included with it.
        /// </summary>
        public IList<string> MachineFingerprints
        {
            get
            {
                var result = new List<string>();
                // The machine's own fingerprint comes first, then those of included "machines"
                // items, skipping empties and exact duplicates. Primary "A" with included "A" and
                // "B" gives ["A", "B"].
                string primary = _payload["data"]["attributes"]["fingerprint"].AsString();
                if (!string.IsNullOrEmpty(primary))
                {
                    result.Add(primary);
                }

                JsonValue included = _payload["included"];
                for (int i = 0; i < included.Count; i++)
                {
                    JsonValue item = included[i];
                    if (string.Equals(item["type"].AsString(), "machines", StringComparison.OrdinalIgnoreCase))
                    {
                        string fingerprint = item["attributes"]["fingerprint"].AsString();
                        if (!string.IsNullOrEmpty(fingerprint) && !result.Contains(fingerprint))
                        {
                            result.Add(fingerprint);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Parses the certificate and verifies its signature against
        /// <paramref name="publicKey"/>. Returns false (with a reason) on any malformation or signature
        /// mismatch.
        /// </summary>
        public static bool TryParseAndVerify(
            string text,
            RSA publicKey,
            out LicenseCertificate certificate,
            out string error)
        {
            certificate = null;
            error = null;

            // Checked before any parsing, so a missing key is reported even when the text is
            // malformed.
            if (publicKey == null)
            {
                error = "no public key configured";
                return false;
            }

            string body;
            // The error is already set by TryStripEnvelope.
            if (!TryStripEnvelope(text, out body, out error))
            {
                return false;
            }

            string envelopeJson;
            try
            {
                envelopeJson = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
            }
            catch (FormatException)
            {
                error = "certificate body is not valid base64";
                return false;
            }

            JsonValue envelope;
            // JsonValue.TryParse fills error, which is then prefixed with the stage that failed.
            if (!JsonValue.TryParse(envelopeJson, out envelope, out error))
            {
                error = "certificate envelope is not valid JSON: " + error;
                return false;
            }

            string alg = envelope["alg"].AsString();
            string encodedDocument = envelope["enc"].AsString();
            string signatureText = envelope["sig"].AsString();

            // An empty value counts the same as a missing one.
            if (string.IsNullOrEmpty(alg) || string.IsNullOrEmpty(encodedDocument) || string.IsNullOrEmpty(signatureText))
            {
                error = "certificate envelope is missing alg, enc or sig";
                return false;
            }

            RSASignaturePadding padding;
            // An unknown or PSS algorithm is rejected before the signature is decoded or checked.
            if (!TryGetPadding(alg, out padding, out error))
            {
                return false;
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureText);
            }
            catch (FormatException)
            {
                error = "signature is not valid base64";
                return false;
            }

            // The signature covers "machine/" followed by the `enc` string itself.
            byte[] signed = System.Text.Encoding.UTF8.GetBytes(SigningPrefix + encodedDocument);
            // The signed bytes are the enc text itself, not its decoded contents. For enc "eyJh…"
            // the verified data is the UTF-8 of "machine/eyJh…", so changing a single character of
            // enc breaks the match.
            if (!publicKey.VerifyData(signed, signature, HashAlgorithmName.SHA256, padding))
            {
                error = "signature does not match: the licence file has been altered, or a different Keygen account issued it";
                return false;
            }

            string payloadJson;
            try
            {
                // Decoded only after the signature has matched, so unverified data is never parsed
                // as the payload.
                payloadJson = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encodedDocument));
            }
            catch (FormatException)
            {
                error = "certificate payload is not valid base64";
                return false;
            }

            JsonValue payload;
            if (!JsonValue.TryParse(payloadJson, out payload, out error))
            {
                error = "certificate payload is not valid JSON: " + error;
                return false;
            }

            // The only place an instance is created.
            certificate = new LicenseCertificate(payload);
            return true;
        }

        private static bool TryStripEnvelope(string text, out string body, out string error)
        {
            body = null;
            error = null;

            if (string.IsNullOrEmpty(text))
            {
                error = "certificate is empty";
                return false;
            }

            int start = text.IndexOf(BeginMarker, StringComparison.Ordinal);
            int end = text.IndexOf(EndMarker, StringComparison.Ordinal);
            // Rejects a missing marker and an END that comes before BEGIN, for example an END line
            // pasted above the block.
            if (start < 0 || end < 0 || end <= start)
            {
                error = "certificate is missing its BEGIN/END MACHINE FILE markers";
                return false;
            }

            // The body starts right after the BEGIN marker and runs up to the start of END. For
            // "-----BEGIN MACHINE FILE-----\nAB\nCD\n-----END MACHINE FILE-----" the unwrapped
            // text is "\nAB\nCD\n".
            start += BeginMarker.Length;
            string unwrapped = text.Substring(start, end - start);

            // The body is line-wrapped; removing all whitespace restores the base64 string.
            var sb = new System.Text.StringBuilder(unwrapped.Length);
            foreach (char c in unwrapped)
            {
                // Only newline, carriage return, space and tab are dropped. Any other stray
                // character is left in for the base64 decode to reject, so "\nAB\nCD\n" becomes
                // "ABCD".
                if (c != '\n' && c != '\r' && c != ' ' && c != '\t')
                {
                    sb.Append(c);
                }
            }

            // Markers with only whitespace between them.
            if (sb.Length == 0)
            {
                error = "certificate body is empty";
                return false;
            }

            body = sb.ToString();
            return true;
        }

        /// <summary>
        /// Accepts only PKCS#1 v1.5 signatures. A PSS signature is rejected with its own reason,
        /// because .NET cannot verify it here.
        /// </summary>
        private static bool TryGetPadding(string alg, out RSASignaturePadding padding, out string error)
        {
            padding = null;
            error = null;

            switch (alg)
            {
                case AcceptedAlgorithm:
                    padding = RSASignaturePadding.Pkcs1;
                    return true;

                // The PSS variant gets its own message, which names the scheme the policy must use
                // instead.
                case "base64+rsa-pss-sha256":
                    error = "this licence file is PSS-signed, which .NET cannot verify. The Keygen policy must use the "
                        + KeygenScheme + " scheme (PKCS#1 v1.5). A policy's scheme is fixed when the policy is "
                        + "created, so the policy must be recreated, which gives it a new policy id.";
                    return false;

                // Any other value, including a difference in case only, is reported as
                // unsupported.
                default:
                    error = "unsupported certificate algorithm '" + alg + "'; the Keygen policy must use "
                        + KeygenScheme + ", which produces '" + AcceptedAlgorithm + "'";
                    return false;
            }
        }
    }
}
