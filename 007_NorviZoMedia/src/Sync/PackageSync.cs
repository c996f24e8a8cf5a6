using System;
using System.IO;
using System.Security.Cryptography;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// Stamps and copies package files from the local backup folder to the medium.
    /// </summary>
    public static class PackageSync {
        /// <summary>
        /// The path of file inside the backup folder, e.g. "id\文件备份\task\a.zip"; a file outside it
        /// gives its name alone.
        /// </summary>
        public static string RelFromBak(string bakBase, string file) {
            string full = Path.GetFullPath(file);
            string bak = Path.GetFullPath(bakBase).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(bak, StringComparison.OrdinalIgnoreCase) ? full.Substring(bak.Length) : Path.GetFileName(full);
        }

        public static FileStamp Stamp(string path, string rel, bool useSha256) {
            var info = new FileInfo(path);
            return new FileStamp {
                Rel = rel,
                Size = info.Length,
                ModifiedUtc = info.LastWriteTimeUtc,
                Sha256 = useSha256 ? Sha256Of(path) : null
            };
        }

        /// <summary>
        /// Same size and, with useSha256, the same hash; otherwise write times at most 2 seconds
        /// apart, since FAT media keep write times to 2 seconds.
        /// </summary>
        public static bool Same(FileStamp a, FileStamp b, bool useSha256) {
            if (a.Size != b.Size) return false;
            if (useSha256) return string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase);
            return Math.Abs((a.ModifiedUtc - b.ModifiedUtc).TotalSeconds) <= 2;
        }

        /// <summary>
        /// Copies src to dest through a side file that is renamed into place only when complete, so
        /// a copy that breaks off never stands under dest's name; dest keeps src's write time. An
        /// existing dest is replaced only in "overwrite" mode.
        /// </summary>
        public static void CopyPart(string src, string dest, string conflictMode) {
            if (File.Exists(dest) && !string.Equals(conflictMode, "overwrite", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException("离线盘上已有同名文件，未覆盖：" + dest + "。");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string part = dest + ".yxypart";
            try {
                File.Copy(src, part, true);
                File.SetLastWriteTimeUtc(part, File.GetLastWriteTimeUtc(src));
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            } finally {
                if (File.Exists(part)) File.Delete(part);
            }
        }

        private static string Sha256Of(string path) {
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(path)) {
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
