using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorviZo.Core.Security;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// Applies a media task's retention to the versions and package files on the medium.
    /// </summary>
    public static class VersionPurge {
        /// <summary>
        /// Keeps the newest retainVersions manifests that are at most retainDays old (the newest
        /// one always when keepNewest), deletes the other manifests and every file under files that
        /// no kept manifest names. Returns the number of manifests deleted.
        /// </summary>
        public static int Apply(string files, string versions, int retainVersions, int retainDays, bool keepNewest) {
            List<string> manifests = NewestFirst(versions);
            DateTime oldest = DateTime.Now.AddDays(-retainDays);
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int removed = 0;
            for (int i = 0; i < manifests.Count; i++) {
                DateTime time;
                bool dated = DateTime.TryParseExact(Path.GetFileNameWithoutExtension(manifests[i]), "yyyyMMdd-HHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
                if ((i == 0 && keepNewest) || (i < retainVersions && (!dated || time >= oldest))) {
                    VersionManifest kept = Load(manifests[i]);
                    if (kept != null && kept.Files != null) {
                        foreach (FileStamp stamp in kept.Files) {
                            named.Add(Norm(stamp.Rel));
                        }
                    }
                } else {
                    File.Delete(manifests[i]);
                    removed++;
                }
            }
            foreach (string file in Directory.GetFiles(files, "*", SearchOption.AllDirectories)) {
                if (!named.Contains(Norm(file.Substring(files.Length)))) File.Delete(file);
            }
            return removed;
        }

        /// <summary>
        /// The manifests in versions, newest first (their names are yyyyMMdd-HHmmss times).
        /// </summary>
        internal static List<string> NewestFirst(string versions) {
            var list = new List<string>(Directory.GetFiles(versions, "*.json"));
            list.Sort(StringComparer.OrdinalIgnoreCase);
            list.Reverse();
            return list;
        }

        internal static VersionManifest Load(string path) {
            return JsonUtil.FromJson<VersionManifest>(File.ReadAllText(path, Encoding.UTF8));
        }

        private static string Norm(string rel) {
            return rel.Replace('\\', '/').TrimStart('/');
        }
    }
}
