using System;
using System.Collections.Generic;
using System.IO;

namespace Obsaria.Licensing
{
    /// <summary>
    /// Everything the plug-in keeps about the licence, in %LOCALAPPDATA%\Obsaria\license.dat.
    ///
    /// The body is protected with DPAPI when <see cref="DataProtection"/> protects it; the header
    /// records whether it did, so either form can be read back.
    /// </summary>
    public sealed class LicenseCache
    {
        /// <summary>
        /// Both headers start with this string, so changing it makes every existing cache file read
        /// back as an unrecognised header.
        /// </summary>
        private const string FormatVersion = "OBSARIA-LICENSE-1";

        /// <summary>Header of a file whose body is protected with DPAPI.</summary>
        private const string HeaderProtected = FormatVersion + " dpapi";

        /// <summary>Header of a file whose body is stored as it is.</summary>
        private const string HeaderPlain = FormatVersion + " plain";

        /// <summary>
        /// How many times a read or a swap is tried when the file is momentarily held by another
        /// process or missing. See <see cref="ReadLines"/>.
        /// </summary>
        private const int Attempts = 10;

        /// <summary>
        /// With 10 attempts this bounds a read or a swap to roughly half a second of waiting, 9
        /// sleeps of 50 ms.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50.0);

        /// <summary>The key the licence was activated with, so it can be checked again after Rhino restarts.</summary>
        public string LicenseKey { get; set; }

        /// <summary>Whether the licence key is to be remembered on this computer.</summary>
        public bool Remembered { get; set; }

        /// <summary>The signed certificate document exactly as the server issued it.</summary>
        public string CertificateText { get; set; }

        /// <summary>The latest clock reading this installation has accepted.</summary>
        public DateTime? LatestClockReadingUtc { get; set; }

        /// <summary>The last state the plug-in evaluated, kept so it survives a restart.</summary>
        public LicenseState? LastKnownState { get; set; }

        /// <summary>
        /// The folder here is named Obsaria, whatever the class summary says; the dialog's "could
        /// not be removed" message shows this same path.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Obsaria"),
                    "license.dat");
            }
        }

        /// <summary>
        /// Whether a save of this file is in progress right now, judged by its temporary or retired
        /// files lying beside it. Used to tell "being rewritten" apart from "gone".
        /// </summary>
        private static bool SaveInProgress(string path)
        {
            // Any failure to look, such as a denied directory listing, counts as no save in
            // progress, so the reader stops waiting instead of throwing.
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                {
                    return false;
                }

                string name = Path.GetFileName(path);
                // These patterns match the names TrySave builds, path + "." + 32 hex digits +
                // ".tmp" or ".old"; renaming either side alone breaks the detection.
                return Directory.GetFiles(directory, name + ".*.tmp").Length > 0
                       || Directory.GetFiles(directory, name + ".*.old").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryLoad(string path, out LicenseCache cache, out string error)
        {
            // Callers of this overload cannot tell a held file from a corrupt one; both come back
            // as false with a message.
            bool busy;
            return TryLoad(path, out cache, out error, out busy);
        }

        /// <summary>
        /// Reads the cache. Returns <c>true</c> and a null <paramref name="cache"/> when there is no file at
        /// all - that is the first run on a machine and is not an error. Returns <c>false</c> with
        /// <paramref name="busy"/> set when another program is holding the file, because "there is no
        /// licence here" would be wrong.
        /// </summary>
        /// <remarks>
        /// Only an <see cref="IOException"/> from reading is retried; corruption, a missing directory or
        /// access the user does not have will not be cured by waiting.
        /// </remarks>
        public static bool TryLoad(string path, out LicenseCache cache, out string error, out bool busy)
        {
            cache = null;
            error = null;
            busy = false;

            string[] lines;

            try
            {
                // ReadLines swallows only IOException; anything else it throws, such as access
                // denied, lands here as an ordinal error.
                lines = ReadLines(path, out busy);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            if (busy)
            {
                error = "the licence file is in use by another program";
                return false;
            }

            // Null without busy means no file: a first run, reported as success with a null cache.
            if (lines == null)
            {
                return true;
            }

            try
            {
                // A valid file always has a header line and at least one base64 line, because
                // TrySave writes the body with AppendLine after the header.
                if (lines.Length < 2)
                {
                    error = "licence cache is truncated";
                    return false;
                }

                // Trimmed so a trailing '\r' or space left by an editor does not make a known
                // header unrecognisable.
                string header = lines[0].Trim();
                bool protectedBody;
                if (header == HeaderProtected)
                {
                    protectedBody = true;
                }
                else if (header == HeaderPlain)
                {
                    protectedBody = false;
                }
                else
                {
                    error = "licence cache has an unrecognised header";
                    return false;
                }

                var sb = new System.Text.StringBuilder();
                // The base64 body is wrapped across lines by InsertLineBreaks; joining the trimmed
                // lines restores one string.
                for (int i = 1; i < lines.Length; i++)
                {
                    sb.Append(lines[i].Trim());
                }

                byte[] raw = Convert.FromBase64String(sb.ToString());
                // A plain header means the bytes are used as they are; a dpapi body that cannot be
                // unprotected, for example under another Windows profile, throws into the catch
                // below.
                byte[] body = protectedBody ? DataProtection.Unprotect(raw) : raw;
                cache = ParseBody(System.Text.Encoding.UTF8.GetString(body));
                return true;
            }
            catch (Exception ex)
            {
                cache = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the file's lines, or <c>null</c> when there is no file to read.
        ///
        /// <para>A missing file is waited for while a save of it is in progress, because the save may
        /// be between removing the old file and placing the new one. A file held by another process is
        /// tried again; after the last attempt <paramref name="busy"/> is set.</para>
        /// </summary>
        private static string[] ReadLines(string path, out bool busy)
        {
            busy = false;

            for (int attempt = 1; attempt <= Attempts; attempt++)
            {
                if (!File.Exists(path))
                {
                    // Waiting is skipped on the last attempt, so a save that never finishes still
                    // ends in "no file" rather than a loop.
                    if (attempt < Attempts && SaveInProgress(path))
                    {
                        System.Threading.Thread.Sleep(RetryDelay);
                        continue;
                    }

                    return null;
                }

                try
                {
                    // Unlike the read path of a failed parse, this returns the whole file even if
                    // it is being replaced a moment later; File.Replace makes the swap itself one
                    // step.
                    return File.ReadAllLines(path, System.Text.Encoding.UTF8);
                }
                catch (IOException)
                {
                    // Allow the writer that holds the file to let go of it before giving up.
                    if (attempt >= Attempts)
                    {
                        // Busy is only set after all 10 attempts hit an IOException; the caller
                        // then reports the file as in use rather than as absent.
                        busy = true;
                        return null;
                    }

                    System.Threading.Thread.Sleep(RetryDelay);
                }
            }

            // Unreachable: the loop either returns or throws. Written out because C# cannot see that.
            return null;
        }

        /// <summary>
        /// Writes the cache. Never throws; a failure is reported through <paramref name="error"/>.
        /// </summary>
        public bool TrySave(string path, out string error)
        {
            error = null;

            // Everything that can fail, creating the folder included, is inside the try.
            try
            {
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                bool keyProtected;
                // Protect reports through keyProtected whether DPAPI was used, so the header
                // written below always matches how the body was stored.
                byte[] written = DataProtection.Protect(
                    System.Text.Encoding.UTF8.GetBytes(FormatBody()),
                    out keyProtected);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine(keyProtected ? HeaderProtected : HeaderPlain);
                // Line-broken base64 keeps every line short; TryLoad joins the lines back together
                // before decoding.
                sb.AppendLine(Convert.ToBase64String(written, Base64FormattingOptions.InsertLineBreaks));

                // Written beside the file, never over it: a half-written file reads back as corruption.
                // A fresh name per save keeps concurrent saves from replacing each other's temporary
                // and retired files.
                string stamp = Guid.NewGuid().ToString("N");
                // The temporary and retired names share one stamp so the finally block can remove
                // both for exactly this save.
                string temp = path + "." + stamp + ".tmp";
                string previous = path + "." + stamp + ".old";

                try
                {
                    File.WriteAllText(temp, sb.ToString(), System.Text.Encoding.UTF8);
                    SwapIntoPlace(temp, path, previous);
                }
                finally
                {
                    // Whatever happened above, the leftovers are removed.
                    Delete(temp);
                    // On success the retired copy of the previous file is removed too, so only one
                    // license.dat remains.
                    Delete(previous);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Puts <paramref name="temp"/> at <paramref name="path"/> - replacing a previous file, which is
        /// moved to <paramref name="previous"/>, where there is one - retrying while Windows will not
        /// let go of it yet.
        /// </summary>
        private static void SwapIntoPlace(string temp, string path, string previous)
        {
            // There is no upper bound in the loop header; the attempt check in the catch rethrows
            // after the 10th failure.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // File.Replace needs an existing destination, hence the Move branch for a
                        // first save.
                        File.Replace(temp, path, previous);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }

                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt >= Attempts)
                    {
                        throw;
                    }

                    System.Threading.Thread.Sleep(RetryDelay);
                }
            }
        }

        /// <summary>
        /// Removes a leftover file. False when it could not be removed.
        /// </summary>
        public static bool Delete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // Reports whether the file is gone afterwards, so a file that reappears or could
                // not be removed gives false.
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        private string FormatBody()
        {
            var sb = new System.Text.StringBuilder();
            AppendField(sb, "key", LicenseKey);
            AppendField(sb, "cert", CertificateText);
            // Round-trip "o" format keeps the full precision and the UTC marker, which ParseBody
            // reads back with AssumeUniversal.
            AppendField(
                sb,
                "highwater",
                LatestClockReadingUtc.HasValue
                    ? LatestClockReadingUtc.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                    : null);
            AppendField(
                sb,
                "state",
                LastKnownState.HasValue ? LastKnownState.Value.ToString() : null);
            // An unremembered key writes no field at all; ParseBody treats an absent field as
            // false.
            AppendField(sb, "remembered", Remembered ? "1" : null);
            return sb.ToString();
        }

        /// <summary>
        /// Certificate text is multi-line, so values are base64-encoded rather than fighting the
        /// line-based container format.
        /// </summary>
        private static void AppendField(System.Text.StringBuilder sb, string name, string value)
        {
            // Null or empty values are left out entirely, so they load back as null rather than as
            // an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            sb.Append(name).Append('=')
                .Append(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)))
                .Append('\n');
        }

        private static LicenseCache ParseBody(string body)
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string raw in body.Split('\n'))
            {
                // Tolerates CRLF line endings even though FormatBody writes only '\n'.
                string line = raw.TrimEnd('\r').Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                // A line with no '=' or starting with '=' is skipped instead of failing the whole
                // load.
                if (eq <= 0)
                {
                    continue;
                }

                string name = line.Substring(0, eq);
                string encoded = line.Substring(eq + 1);
                // A later duplicate name overwrites an earlier one; a malformed base64 value
                // throws and TryLoad reports the whole cache as unreadable.
                fields[name] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }

            var cache = new LicenseCache
            {
                LicenseKey = Get(fields, "key"),
                CertificateText = Get(fields, "cert"),
                Remembered = Get(fields, "remembered") == "1",
            };

            string stateText = Get(fields, "state");
            if (!string.IsNullOrEmpty(stateText))
            {
                LicenseState parsed;
                // IsDefined rejects numeric text such as "42" that Enum.TryParse would otherwise
                // accept as an undefined state.
                if (Enum.TryParse(stateText, false, out parsed) && Enum.IsDefined(typeof(LicenseState), parsed))
                {
                    cache.LastKnownState = parsed;
                }
            }

            string highWater = Get(fields, "highwater");
            if (!string.IsNullOrEmpty(highWater))
            {
                DateTime parsed;
                if (DateTime.TryParse(
                        highWater,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out parsed))
                {
                    // The parsed value is already UTC because of AdjustToUniversal; SpecifyKind
                    // just marks it, so comparisons with UtcNow do not shift it by the local
                    // offset.
                    cache.LatestClockReadingUtc = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
                }
            }

            return cache;
        }

        private static string Get(IDictionary<string, string> fields, string name)
        {
            string value;
            // Absent fields come back as null, which every caller above treats as not stored.
            return fields.TryGetValue(name, out value) ? value : null;
        }
    }
}
