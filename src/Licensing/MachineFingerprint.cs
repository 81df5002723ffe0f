using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Obsaria.Licensing
{
    /// <summary>
    /// The fingerprint of this machine, computed locally and cached for the session.
    ///
    /// Built from the Windows MachineGuid and the machine name. The physical network adapter
    /// addresses are used only when neither of those can be read.
    ///
    /// The SHA-256 hash is the only form this class hands out. Never show or log the
    /// underlying input directly.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// Guards the lazy computation in Current, so concurrent first reads compute the
        /// fingerprint once and every caller sees the same cached value.
        /// </summary>
        private static readonly object _lock = new object();
        private static string _cached;

        public static string Current
        {
            get
            {
                lock (_lock)
                {
                    if (_cached == null)
                        _cached = Compute();
                    return _cached;
                }
            }
        }

        /// <summary>
        /// The input is a sequence of "key=value;" parts, each present only when readable, so a
        /// machine whose GUID becomes unreadable hashes differently from before.
        /// </summary>
        private static string Compute()
        {

            StringBuilder sb = new StringBuilder();

            string machineGuid = TryReadMachineGuid();
            if (!string.IsNullOrEmpty(machineGuid))
                sb.Append("guid=").Append(machineGuid).Append(';');

            string machine = TryReadMachineName();
            if (!string.IsNullOrEmpty(machine))
                sb.Append("host=").Append(machine).Append(';');

            // Legacy fallback only. These inputs can change after driver updates, adapter virtualisation/filtering
            // changes, VPN/virtual adapter creation, OS/network component reset, Windows networking repair,
            // network adapter replacement, or motherboard/NIC replacement. They are used only when neither
            // MachineGuid nor the machine name is available.
            if (sb.Length == 0)
            {
                string macs = TryReadPhysicalMacAddresses();
                if (!string.IsNullOrEmpty(macs))
                    sb.Append("mac=").Append(macs).Append(';');
            }

            // Keeps the hash input non-empty; every machine with no readable source shares this
            // same fingerprint.
            if (sb.Length == 0)
                sb.Append("host=unknown;");

            using (SHA256 sha = SHA256.Create())
            {
                // Lowercase hex of a 32-byte digest, so the result is always 64 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        private static string TryReadMachineName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return null;
            }
        }

        private static string TryReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
                // MachineGuid as a 64-bit one.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key == null) return null;
                    return key.GetValue("MachineGuid") as string;
                }
            }
            catch
            {
                return null;
            }
        }

        private static string TryReadPhysicalMacAddresses()
        {
            try
            {
                List<string> macs = new List<string>();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips adapters whose type or name suggests they are virtual, since such
                    // adapters come and go and would change the hash.
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                        LooksVirtual(nic.Description) ||
                        LooksVirtual(nic.Name))
                    {
                        continue;
                    }

                    string mac = nic.GetPhysicalAddress().ToString(); // hex, no separators
                    // Drops empty and all-zero addresses, which some adapters report and which
                    // identify nothing.
                    if (string.IsNullOrEmpty(mac) || mac.TrimStart('0').Length == 0) continue;
                    if (!macs.Contains(mac)) macs.Add(mac);
                }

                if (macs.Count == 0) return null;
                // Sorting also makes the list independent of the order in which adapters are
                // enumerated.
                macs.Sort(StringComparer.OrdinalIgnoreCase); // keep the hash independent of adapter order
                return string.Join(",", macs.ToArray());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches on lowercase substrings, so "Hyper-V Virtual Ethernet" is caught by both
        /// "hyper-v" and "virtual"; a null or empty text never counts as virtual.
        /// </summary>
        private static bool LooksVirtual(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.ToLowerInvariant();
            return t.Contains("virtual")
                || t.Contains("vmware")
                || t.Contains("hyper-v")
                || t.Contains("virtualbox")
                || t.Contains("vethernet")
                || t.Contains("docker")
                || t.Contains("loopback")
                || t.Contains("tap-")
                || t.Contains("tunnel")
                || t.Contains("pseudo");
        }
    }
}
