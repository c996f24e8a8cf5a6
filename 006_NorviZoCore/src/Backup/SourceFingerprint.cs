/*
 * Turns a list of source files into one hex SHA-256 digest of their paths, lengths and write
 * times, and hashes a zip password the same way. A digest and password hash computed again can
 * then be compared with stored ones to tell whether a pending zip still matches its source.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorviZo.Core.Backup
{
    /// <summary>What the fingerprint records of one source file.</summary>
    public sealed class FingerprintFile
    {
        public string RelativePath { get; set; }
        public long Length { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }

    /// <summary>SHA-256 digests that tell whether a pending zip still matches its source.</summary>
    public static class SourceFingerprint
    {
        /// <summary>
        /// Files are joined in the order given, so the same files in another order give another
        /// digest; a file with path a.txt, length 10 and ticks 5 adds the line "a.txt|10|5\n".
        /// </summary>
        public static string Compute(IList<FingerprintFile> files)
        {
            var sb = new StringBuilder();
            foreach (var f in files)
            {
                sb.Append(f.RelativePath).Append('|').Append(f.Length.ToString(CultureInfo.InvariantCulture))
                  .Append('|').Append(f.LastWriteUtcTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return Sha256(sb.ToString());
        }

        /// <summary>No password gives "", so records without one compare equal.</summary>
        public static string PasswordHash(string password)
        {
            // Null and "" both give "", so records without a password compare equal.
            return string.IsNullOrEmpty(password) ? "" : Sha256(password);
        }

        private static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                // Two lowercase hex digits per byte, so the 32-byte hash becomes 64 characters.
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
