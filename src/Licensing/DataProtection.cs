using System;
using System.Security.Cryptography;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Protects the licence cache at rest with Windows DPAPI for the current user, where Windows
    /// offers it; elsewhere the bytes are kept as they are.
    /// </summary>
    internal static class DataProtection
    {
        private static bool OnWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        /// <summary>
        /// Protects <paramref name="data"/> with DPAPI when it can, which
        /// <paramref name="protectedWithDpapi"/> reports; otherwise returns the bytes unchanged.
        /// </summary>
        public static byte[] Protect(byte[] data, out bool protectedWithDpapi)
        {
            protectedWithDpapi = false;
            if (OnWindows)
            {
                try
                {
                    byte[] protectedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                    protectedWithDpapi = true;
                    return protectedData;
                }
                catch (CryptographicException)
                {
                    // DPAPI refused, e.g. a profile without its keys loaded: kept as plain bytes.
                }
            }

            return data;
        }

        /// <summary>
        /// Reverses <see cref="Protect"/> for data it protected with DPAPI. Throws when that cannot
        /// be done, e.g. under another Windows profile or off Windows.
        /// </summary>
        public static byte[] Unprotect(byte[] data)
        {
            if (!OnWindows)
            {
                throw new PlatformNotSupportedException(
                    "the licence file was protected with Windows DPAPI, which is not available on this system");
            }

            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }
}
