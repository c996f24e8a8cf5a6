using System;
using System.IO;
using System.Text;
using NorviZo.Core.Security;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// The marker at a volume's root naming the registered disk the volume belongs to.
    /// </summary>
    public sealed class VolumeMarker {
        public string Serial { get; set; }
    }

    /// <summary>
    /// Reads the volume marker, a JSON file at the volume root.
    /// </summary>
    public static class VolumeMarkerStore {
        private const string FileName = "NorviZo.media.json";

        /// <summary>
        /// The marker at root, or null when it is missing or cannot be read.
        /// </summary>
        public static VolumeMarker Read(string root) {
            string path = Path.Combine(root, FileName);
            if (!File.Exists(path)) return null;
            try {
                return JsonUtil.FromJson<VolumeMarker>(File.ReadAllText(path, Encoding.UTF8));
            } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) {
                return null;
            }
        }
    }
}
