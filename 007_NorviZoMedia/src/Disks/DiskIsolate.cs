using System;
using System.Collections.Generic;
using System.Text;
using NorviZo.Contracts.Dto;

namespace NorviZo.Media.Disks {
    /// <summary>
    /// Takes a disk out of reach and back. Isolation only removes letters or takes the volume or
    /// disk offline; nothing is ever formatted. Level 1 removes the letters, level 2 and above also
    /// takes the disk offline.
    /// </summary>
    public static class DiskIsolate {
        /// <summary>
        /// Removes the disk's letters and takes its data volume offline, so Explorer no longer
        /// shows it.
        /// </summary>
        public static void HideFromExplorer(LiveDiskDto live) {
            StorageView view = StorageView.Read();
            StringBuilder script = RemoveLetters(view, live.DiskNumber);
            Dictionary<string, object> part = view.DataPartition(live.DiskNumber);
            if (part != null && !StorageView.Bool(part["IsOffline"])) {
                script.Append("Set-Partition ").Append(StorageView.Address(part)).Append(" -IsOffline $true;");
            }
            Run(script);
        }

        /// <summary>
        /// Removes the disk's letters and, from level 2, takes the disk offline.
        /// </summary>
        public static void Isolate(LiveDiskDto live, int level) {
            StorageView view = StorageView.Read();
            StringBuilder script = RemoveLetters(view, live.DiskNumber);
            Dictionary<string, object> disk = view.Disk(live.DiskNumber);
            if (level >= 2 && disk != null && !StorageView.Bool(disk["IsOffline"])) {
                script.Append("Set-Disk -Number ").Append(live.DiskNumber).Append(" -IsOffline $true;");
            }
            Run(script);
        }

        /// <summary>
        /// Brings the disk and the volume (by its GUID path, else the data volume) online and gives
        /// it a letter; throws InvalidOperationException when it cannot.
        /// </summary>
        public static void BringOnline(LiveDiskDto live, string volumeGuid) {
            StorageView view = StorageView.Read();
            Dictionary<string, object> disk = view.Disk(live.DiskNumber);
            Dictionary<string, object> part = view.Partitions.Find(p => StorageView.Int(p["DiskNumber"]) == live.DiskNumber
                && string.Equals(StorageView.VolumePath(p), volumeGuid, StringComparison.OrdinalIgnoreCase)) ?? view.DataPartition(live.DiskNumber);
            if (disk == null || part == null) throw new InvalidOperationException("盘上没有可用的卷。");
            var script = new StringBuilder();
            if (StorageView.Bool(disk["IsOffline"])) {
                script.Append("Set-Disk -Number ").Append(live.DiskNumber).Append(" -IsOffline $false;");
            }
            if (StorageView.Bool(part["IsOffline"])) {
                script.Append("Set-Partition ").Append(StorageView.Address(part)).Append(" -IsOffline $false;");
            }
            Run(script);
            if (DiskMount.EnsureLetter(live) == null) throw new InvalidOperationException("未能分配盘符。");
        }

        /// <summary>
        /// Writes the file system cache of the volume at letter to the disk, so that taking it
        /// offline next loses nothing.
        /// </summary>
        public static void FlushLockDismount(string letter) {
            Dictionary<string, object> part = StorageView.Read().PartitionAt(letter);
            if (part == null || StorageView.VolumePath(part) == null) throw new InvalidOperationException("找不到盘符 " + letter + " 上的卷。");
            StorageShell.Run("Write-VolumeCache -Path " + StorageShell.Quote(StorageView.VolumePath(part)));
        }

        private static StringBuilder RemoveLetters(StorageView view, int diskNumber) {
            var script = new StringBuilder();
            foreach (Dictionary<string, object> part in view.Partitions) {
                if (StorageView.Int(part["DiskNumber"]) != diskNumber) continue;
                foreach (string letter in StorageView.Letters(part)) {
                    script.Append("Remove-PartitionAccessPath ").Append(StorageView.Address(part))
                        .Append(" -AccessPath ").Append(StorageShell.Quote(letter)).Append(';');
                }
            }
            return script;
        }

        private static void Run(StringBuilder script) {
            if (script.Length > 0) StorageShell.Run(script.ToString());
        }
    }
}
