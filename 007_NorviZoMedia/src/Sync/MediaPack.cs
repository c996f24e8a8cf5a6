using System;
using System.Collections.Generic;
using System.IO;
using NorviZo.Contracts.Dto;
using NorviZo.Core.Backup;

namespace NorviZo.Media.Sync {
    /// <summary>
    /// Packs a media task's source folder into the local backup folder.
    /// </summary>
    public static class MediaPack {
        /// <summary>
        /// Packs every file under sourcePath into a zip in the local backup folder, placed and
        /// named by BackupNaming as a file backup of taskName, and returns the zip's path.
        /// </summary>
        public static string PackToBak(string sourcePath, string bakPath, string softwareId, string taskName,
            string password, int level, DateTime utc, NameParts parts) {
            if (string.IsNullOrEmpty(sourcePath) || !Directory.Exists(sourcePath)) throw new InvalidOperationException("要打包的文件夹不存在。");
            List<SourceFile> files = SourceWalker.WalkLocal(sourcePath, new List<string>());
            string zip = Path.Combine(BackupNaming.FileFolder(bakPath, softwareId, taskName, parts),
                BackupNaming.FileZipName(softwareId, taskName, utc, parts));
            ZipPacker.Pack(files, zip, password, level);
            return zip;
        }

        /// <summary>
        /// Deletes the local zip once it is on the medium; true when it was deleted.
        /// </summary>
        public static bool RemoveLocalAfterCopy(string zip, bool onMedium) {
            if (!onMedium || !File.Exists(zip)) return false;
            File.Delete(zip);
            return true;
        }
    }
}
