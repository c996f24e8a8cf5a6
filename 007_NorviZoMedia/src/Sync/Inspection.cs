using System;
using System.Collections.Generic;
using System.IO;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// Checks the medium against what the last run recorded.
    /// </summary>
    public static class Inspection {
        /// <summary>
        /// True when a file the newest manifest lists is missing from files or no longer matches
        /// its stamp, or that manifest cannot be read. A medium without manifests is not tampered.
        /// </summary>
        public static bool LooksTampered(string files, string versions, bool useSha256) {
            List<string> manifests = VersionPurge.NewestFirst(versions);
            if (manifests.Count == 0) return false;
            VersionManifest newest;
            try {
                newest = VersionPurge.Load(manifests[0]);
            } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) {
                return true;
            }
            if (newest == null || newest.Files == null) return true;
            foreach (FileStamp recorded in newest.Files) {
                string path = Path.Combine(files, recorded.Rel);
                // A manifest written without hashes is compared by write time even when hashes are
                // now on.
                bool sha = useSha256 && !string.IsNullOrEmpty(recorded.Sha256);
                if (!File.Exists(path) || !PackageSync.Same(recorded, PackageSync.Stamp(path, recorded.Rel, sha), sha)) return true;
            }
            return false;
        }
    }
}
