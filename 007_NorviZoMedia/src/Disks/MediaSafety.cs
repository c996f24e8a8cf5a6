using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Refusals that keep the system disk and the disk holding the local backup folder out of
    /// reach.
    /// </summary>
    public static class MediaSafety {
        /// <summary>
        /// The refusal text when live is the system disk or holds the backup folder; otherwise
        /// null.
        /// </summary>
        public static string RefuseWrite(LiveDiskDto live, string bakPath) {
            if (live.IsSystem) return "目标是系统盘，拒绝写入。";
            return StorageView.Read().DiskHolding(bakPath) == live.DiskNumber ? "本地备份目录在目标盘上，拒绝写入。" : null;
        }

        /// <summary>
        /// The refusal text when live is the system disk, or the backup folder is on the disk
        /// (offlineDisk) or on the volume whose letter goes; otherwise null.
        /// </summary>
        public static string RefuseIsolate(LiveDiskDto live, string bakPath, bool offlineDisk) {
            if (live.IsSystem) return "目标是系统盘，拒绝隔离。";
            bool holds = offlineDisk ? StorageView.Read().DiskHolding(bakPath) == live.DiskNumber : StorageView.Covers(live.DriveLetter, bakPath);
            return holds ? "本地备份目录在目标盘上，拒绝隔离。" : null;
        }
    }
}
