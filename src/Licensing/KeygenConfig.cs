using System;
using System.Security.Cryptography;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Where the licence service is and how its certificates are checked.
    ///
    /// <para>The vendor's public key and account id are not part of this source. Without the key no
    /// certificate verifies, so a build of this source stays blocked.</para>
    /// </summary>
    internal static class KeygenConfig
    {
        /// <summary>
        /// Names the environment variable that replaces the service's base address, e.g.
        /// <c>http://127.0.0.1:5080</c>. It changes the address only: never the public key.
        /// </summary>
        internal const string ServerVariable = "OBSARIA_LICENSE_SERVER";

        /// <summary>The vendor's licence service, used when the variable is unset.</summary>
        internal const string DefaultServer = "https://api.keygen.sh";

        /// <summary>
        /// Stands in the service's URLs for the vendor's account id, which this source does not
        /// have.
        /// </summary>
        internal const string AccountId = "account-id-not-in-this-source";

        /// <summary>
        /// The base address from <see cref="ServerVariable"/>, without a trailing slash, or
        /// <see cref="DefaultServer"/> when it is unset or empty.
        /// </summary>
        internal static string ServerAddress()
        {
            string configured = Environment.GetEnvironmentVariable(ServerVariable);
            return string.IsNullOrWhiteSpace(configured) ? DefaultServer : configured.Trim().TrimEnd('/');
        }

        /// <summary>
        /// The key that licence certificates are verified with. The vendor's public key is not
        /// part of this source, so this always throws and no certificate verifies.
        /// </summary>
        internal static RSA CreatePublicKey()
        {
            throw new InvalidOperationException(
                "the vendor's licence public key is not part of this source, so no licence certificate can be verified");
        }
    }
}
