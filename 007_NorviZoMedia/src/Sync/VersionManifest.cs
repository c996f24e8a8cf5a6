using System;
using System.Collections.Generic;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// One package file on the medium: its path under files/, size, write time and optional
    /// SHA-256.
    /// </summary>
    public sealed class FileStamp {
        public string Rel { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// What one run left on the medium, written as versions/&lt;Time&gt;.json.
    /// </summary>
    public sealed class VersionManifest {
        public string Time { get; set; }
        public List<FileStamp> Files { get; set; }
        public int Copied { get; set; }
        public int Skipped { get; set; }
        public long Bytes { get; set; }
    }
}
